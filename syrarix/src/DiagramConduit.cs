/*
 * Renders a lines-only diagram of the scene in viewports using the display mode named "syrarix
 * Diagram". Each tracked mesh is reduced to crease and boundary edges plus silhouette candidates,
 * which show only where their two face normals point opposite ways relative to the view. Document
 * and object-manager events mark ids dirty and queue them; an Idle handler rebuilds the scene
 * index and builds entries in timed slices, and DrawForeground drains the rest before drawing.
 * Entries without an active display transform merge into shared batches keyed by _sceneVersion,
 * while transformed vegetation entries draw one by one, through OpenGL buffers when available.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace syrarix
{
    /// <summary>
    /// Owns every per-object cache, the shared batches and their GL buffers. GL ids are not deleted
    /// here but queued to GLResourceManager, whose pending deletions are flushed in PreDrawObjects,
    /// so cleanup can run from event handlers outside a draw.
    /// </summary>
    internal sealed class DiagramConduit : DisplayConduit, IDisposable
    {
        /// <summary>
        /// Object types both the scene enumeration filter and ShouldTrackObject accept; document
        /// objects of other types never get an entry.
        /// </summary>
        private const ObjectType SupportedObjectTypes =
            ObjectType.Surface
            | ObjectType.Brep
            | ObjectType.Mesh
            | ObjectType.InstanceReference
            | ObjectType.SubD
            | ObjectType.Extrusion;

        /// <summary>
        /// Dot product of the two unit face normals below which a shared edge counts as a crease
        /// and is drawn as a static line. Normals 30 degrees apart give about 0.866 and are a
        /// crease; 20 degrees apart give about 0.94 and become a silhouette candidate.
        /// </summary>
        private const double CreaseDotThreshold = 0.88;
        /// <summary>
        /// Edges this short or shorter are dropped before their faces are looked at, as degenerate.
        /// </summary>
        private const double MinEdgeLength = 1e-8;
        /// <summary>
        /// Caps for a plain mesh entry, enforced by TrimExpensiveEdgeSets through even sampling;
        /// they also act as the lower bound of the vegetation budgets.
        /// </summary>
        private const int MaxStaticEdgesPerObject = 5000;
        private const int MaxSilhouetteEdgesPerObject = 1500;
        /// <summary>
        /// Vegetation budgets grow with placement count: per-instance targets times placements,
        /// clamped between the plain-mesh caps and these upper caps by
        /// GetVegetationTotalEdgeBudget.
        /// </summary>
        private const int VegetationStaticEdgesPerInstance = 32;
        private const int VegetationSilhouetteEdgesPerInstance = 8;
        private const int MaxVegetationStaticEdgesPerObject = 320_000;
        private const int MaxVegetationSilhouetteEdgesPerObject = 120_000;
        /// <summary>
        /// Thickness is only used by the Rhino pipeline fallback; the OpenGL paths set a line width
        /// of 1 directly.
        /// </summary>
        private const int EdgeThickness = 1;
        /// <summary>
        /// Shared by the fallback lines, the fixed-function GL color and the silhouette shader's
        /// uColor uniform.
        /// </summary>
        private static readonly Color EdgeColor = Color.FromArgb(34, 34, 31);
        /// <summary>
        /// The CPU silhouette batch is rebuilt when the camera direction turns by more than this
        /// dot; arccos(0.99995) is about 0.01 radians, roughly 0.57 degrees.
        /// </summary>
        private const double SilhouetteDirectionDotThreshold = 0.99995;
        /// <summary>
        /// Perspective camera moves count only past max(0.05, 0.002 × camera-to-target distance):
        /// 0.2 for a target 100 units away, and 0.05 instead of 0.02 when it is 10 away.
        /// </summary>
        private const double SilhouettePerspectivePositionToleranceFactor = 0.002;
        private const double SilhouettePerspectiveMinPositionTolerance = 0.05;
        /// <summary>
        /// Limits for one idle slice while the conduit is disabled. Both are checked before each
        /// object, so a single slow object can overrun the 16 ms.
        /// </summary>
        private const double WarmupIdleBudgetMs = 16.0;
        private const int WarmupIdleObjectLimit = 256;

        /// <summary>
        /// Raw OpenGL enum values handed to GLWrapper, which takes them as uint.
        /// </summary>
        private const uint GlLines = 0x0001;
        private const uint GlLess = 0x0201;
        private const uint GlLequal = 0x0203;
        private const uint GlLighting = 0x0B50;
        private const uint GlBlend = 0x0BE2;
        private const uint GlTexture2D = 0x0DE1;
        private const uint GlFloat = 0x1406;
        private const uint GlModelView = 0x1700;
        private const uint GlProjection = 0x1701;
        private const uint GlVertexArray = 0x8074;
        private const uint GlArrayBuffer = 0x8892;
        private const uint GlStaticDraw = 0x88E4;
        private const uint GlDynamicDraw = 0x88E8;

        /// <summary>
        /// Built entries keyed by document object id or live Grasshopper geometry id. An id present
        /// here and absent from _dirtyIds is treated as up to date and is not queued again.
        /// </summary>
        private readonly Dictionary<Guid, DiagramObjectCache> _cache = new();
        /// <summary>
        /// Drawing and batching order. A change in its content or order is what bumps _sceneVersion
        /// in EnsureSceneIndex.
        /// </summary>
        private readonly List<Guid> _sceneObjectIds = new();
        /// <summary>
        /// FIFO of ids awaiting a build, drained by BuildQueuedEntries.
        /// </summary>
        private readonly Queue<Guid> _pendingSceneObjectIds = new();
        /// <summary>
        /// Mirrors the queue so QueueSceneEntryBuild can refuse an id already waiting.
        /// </summary>
        private readonly HashSet<Guid> _pendingSceneObjectIdSet = new();
        /// <summary>
        /// Ids whose entries may carry a display transform; UpdateDynamicTransforms polls each of
        /// them on every draw.
        /// </summary>
        private readonly HashSet<Guid> _dynamicObjectIds = new();
        /// <summary>
        /// Ids whose entry must be rebuilt; GetOrCreateEntry and GetOrCreateGrasshopperEntry
        /// consume the flag when they rebuild.
        /// </summary>
        private readonly HashSet<Guid> _dirtyIds = new();
        /// <summary>
        /// Ids whose last build failed. They are skipped by the scene index and by the queue until
        /// marked dirty again, so a failing object is not retried every pass.
        /// </summary>
        private readonly HashSet<Guid> _negativeCache = new();
        /// <summary>
        /// Vegetation entries built for a season that is not currently shown, kept with their GL
        /// buffers so a season swap back can reuse them.
        /// </summary>
        private readonly Dictionary<Guid, DiagramObjectCache> _otherSeasonEntries = new();
        /// <summary>
        /// Ids left out of the shared batches through SetPreviewSuppressed.
        /// </summary>
        private readonly HashSet<Guid> _previewSuppressedIds = new();
        private readonly DiagramLineBuffers _staticBatchLineBuffers = new();
        private readonly DiagramLineBuffers _silhouetteBatchLineBuffers = new();
        private readonly DiagramSilhouetteCandidateBuffers _silhouetteCandidateBuffers = new();
        /// <summary>
        /// Reused for the clip-plane query; capacity 1 because only the presence of a plane
        /// matters.
        /// </summary>
        private readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new(1);
        /// <summary>
        /// Manager currently subscribed to, kept so a replaced manager can be unsubscribed.
        /// </summary>
        private ObjectEventManager _objectEventManager;

        /// <summary>
        /// Batch arrays are compared by reference in DiagramLineBuffers.Draw, so replacing an array
        /// is what triggers a GPU upload.
        /// </summary>
        private Line[] _staticBatchLines = Array.Empty<Line>();
        private Line[] _silhouetteBatchLines = Array.Empty<Line>();
        private EdgeSegment[] _silhouetteCandidateBatch = Array.Empty<EdgeSegment>();
        /// <summary>
        /// Batch origins are bounding-box centres subtracted from vertices before the float
        /// conversion and restored by a model translation at draw time.
        /// </summary>
        private Point3d _staticBatchOrigin = Point3d.Origin;
        private Point3d _silhouetteBatchOrigin = Point3d.Origin;
        private Point3d _silhouetteCandidateBatchOrigin = Point3d.Origin;
        /// <summary>
        /// Signature each batch was last built for; only meaningful while the matching valid flag
        /// below is set.
        /// </summary>
        private int _staticBatchSignature;
        private int _silhouetteBatchSignature;
        private int _silhouetteCandidateBatchSignature;
        /// <summary>
        /// Bumped whenever the set or content of batchable entries changes; it is the only input of
        /// the static batch signature.
        /// </summary>
        private int _sceneVersion;
        private int _dynamicBatchVersion;
        /// <summary>
        /// Starts true so the first idle tick or draw enumerates the document.
        /// </summary>
        private bool _sceneCacheDirty = true;
        /// <summary>
        /// Camera state for the CPU silhouette batch; _silhouetteViewVersion only increases when
        /// GetSilhouetteViewVersion sees a large enough move.
        /// </summary>
        private int _silhouetteViewVersion;
        private bool _silhouetteViewStateValid;
        private bool _silhouetteViewIsParallel;
        private Vector3d _silhouetteViewCameraZ = Vector3d.Unset;
        private Point3d _silhouetteViewCamera = Point3d.Unset;
        /// <summary>
        /// Guards against adding the document event handlers twice.
        /// </summary>
        private bool _eventsSubscribed;
        private bool _staticBatchSignatureValid;
        private bool _silhouetteBatchSignatureValid;
        private bool _silhouetteCandidateBatchSignatureValid;
        /// <summary>
        /// True while OnWarmupIdle is attached to RhinoApp.Idle; keeps Schedule and Unschedule
        /// idempotent.
        /// </summary>
        private bool _warmupIdleSubscribed;
        /// <summary>
        /// Counts swaps that reused a stashed season entry; incremented with Interlocked so tests
        /// can read it from any thread.
        /// </summary>
        internal static long SeasonEntryReuseCountForTests;

        /// <summary>
        /// Starts background building without enabling drawing, so the cache can be warm before the
        /// diagram is first shown.
        /// </summary>
        internal void StartWarmup()
        {
            // Warm up only while the panel is visible.
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                return;
            }
            EnsureEventSubscriptions();
            ScheduleWarmup();
        }

        /// <summary>
        /// Turns drawing on or off; an active request while the panel is hidden is treated as a
        /// deactivation.
        /// </summary>
        internal void SetActive(bool active)
        {
            active = active && SyrarixData.IsSyrarixPanelVisible;

            if (active)
            {
                EnsureEventSubscriptions();
                ScheduleWarmup();
                // Enabled is only written when it changes.
                if (!Enabled)
                {
                    Enabled = true;
                }
                return;
            }

            // Nothing to tear down: already disabled with no cached entries and nothing queued, so
            // the idle subscription is left as it is.
            if (!Enabled && _cache.Count == 0 && _pendingSceneObjectIds.Count == 0)
            {
                return;
            }

            Enabled = false;
            // Keep building in the background while the panel is visible, so
            // the first draw after activation finds a warm cache.
            if (SyrarixData.IsSyrarixPanelVisible)
            {
                ScheduleWarmup();
            }
            else
            {
                UnscheduleWarmup();
            }
        }

        /// <summary>
        /// Frees every GL resource owned by current and stashed entries and by the shared batches,
        /// then empties all tracking sets. The dirty flag and version bumps make the next idle tick
        /// or draw re-enumerate the document from scratch.
        /// </summary>
        internal void ClearCache()
        {
            foreach (DiagramObjectCache entry in _cache.Values)
            {
                entry.CleanupGl();
            }
            foreach (DiagramObjectCache entry in _otherSeasonEntries.Values)
            {
                entry.CleanupGl();
            }
            _otherSeasonEntries.Clear();
            _staticBatchLineBuffers.Cleanup();
            _silhouetteBatchLineBuffers.Cleanup();
            _silhouetteCandidateBuffers.Cleanup();
            _cache.Clear();
            _sceneObjectIds.Clear();
            _pendingSceneObjectIds.Clear();
            _pendingSceneObjectIdSet.Clear();
            _dynamicObjectIds.Clear();
            _dirtyIds.Clear();
            _negativeCache.Clear();
            _previewSuppressedIds.Clear();
            _sceneCacheDirty = true;
            InvalidateBatches();
            _sceneVersion++;
            _dynamicBatchVersion++;
        }

        /// <summary>
        /// Entry point for objects reported as changed. Each non-empty id is flagged dirty, cleared
        /// from the failure cache and queued, so even a cached entry is rebuilt.
        /// </summary>
        internal void MarkObjectsDirty(IEnumerable<Guid> objectIds)
        {
            if (objectIds == null)
            {
                return;
            }

            // Stays false for a null, empty or all-Guid.Empty input, which then leaves the warmup
            // schedule untouched.
            var queued = false;
            foreach (Guid objectId in objectIds)
            {
                if (objectId == Guid.Empty)
                {
                    continue;
                }

                // An edited object's off-season geometry is suspect (likely
                // the mesh this entry was built from); drop it rather than
                // let a later swap revive a stale mesh.
                DropOtherSeasonEntry(objectId);
                _dirtyIds.Add(objectId);
                _negativeCache.Remove(objectId);
                // Enqueues even when the id is cached, because it was just added to _dirtyIds.
                QueueSceneEntryBuild(objectId);
                queued = true;
            }

            if (!queued)
            {
                return;
            }

            _sceneCacheDirty = true;
            ScheduleWarmup();
        }

        /// <summary>
        /// Re-syncs cache entries for trees whose displayed season changed.
        /// A season that was already built swaps its cached entry back in;
        /// the replaced entry is stashed, not deleted, so its gl buffers
        /// survive the swap.
        /// </summary>
        internal void MarkTreeSeasonsChanged(IEnumerable<Guid> treeIds)
        {
            if (treeIds == null)
            {
                return;
            }

            // May be null; SwapSeasonEntry then sees no vegetation and answers Rebuild.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var reused = false;
            var needsRebuild = false;
            foreach (Guid treeId in treeIds)
            {
                if (treeId == Guid.Empty)
                {
                    continue;
                }

                switch (SwapSeasonEntry(doc, treeId))
                {
                    case SeasonEntrySwap.Unchanged:
                        continue;
                    case SeasonEntrySwap.Reused:
                        reused = true;
                        continue;
                    default:
                        // Fall through to the rebuild path below.
                        break;
                }

                // Missing or incomplete cached geometry; queue a rebuild.
                _dirtyIds.Add(treeId);
                _negativeCache.Remove(treeId);
                QueueSceneEntryBuild(treeId);
                needsRebuild = true;
            }

            // A reused entry changes batch content without a build, so the batches and versions
            // are refreshed here; the rebuild path bumps them later in GetOrCreateEntry.
            if (reused)
            {
                InvalidateBatches();
                _sceneVersion++;
                _dynamicBatchVersion++;
            }

            if (!needsRebuild)
            {
                return;
            }

            _sceneCacheDirty = true;
            ScheduleWarmup();
        }

        /// <summary>
        /// Returns Unchanged when the current entry already matches the tree's
        /// season, Reused when a stashed entry for that season was swapped in,
        /// and Rebuild when the tree is gone, has no draw source or has no
        /// cached geometry for the target season.
        /// </summary>
        private SeasonEntrySwap SwapSeasonEntry(RhinoDoc doc, Guid treeId)
        {
            // Only VegetationElement objects with instance draw data can be swapped; any other
            // outcome drops the stash and asks for a rebuild.
            var vegetation = doc?.Objects.FindId(treeId) as VegetationElement;
            if (vegetation == null ||
                !vegetation.TryGetInstanceDrawSource(
                    out _, out VegetationElement.VegetationInstanceDrawData drawData))
            {
                DropOtherSeasonEntry(treeId);
                return SeasonEntrySwap.Rebuild;
            }

            var source = VegetationDiagramSource.From(drawData);
            var haveCurrent = _cache.TryGetValue(treeId, out DiagramObjectCache current);
            // Unchanged needs a clean current entry whose recorded source equals the current draw
            // data; a dirty entry never counts as current.
            if (haveCurrent && !_dirtyIds.Contains(treeId) && current.VegetationSource == source)
            {
                return SeasonEntrySwap.Unchanged;
            }

            // Dual stash: the season's first-ever visit is a full build, and
            // its entry (and gl buffers) must survive the next season change.
            DiagramObjectCache replaced = null;
            // A stashed entry is taken out of the stash either way: kept as the replacement when
            // its source matches, otherwise freed.
            if (_otherSeasonEntries.Remove(treeId, out DiagramObjectCache dormant))
            {
                if (dormant.VegetationSource == source)
                {
                    replaced = dormant;
                }
                else
                {
                    dormant.CleanupGl();
                }
            }

            // The outgoing entry is stashed only when it was clean and built as vegetation; a
            // dirty or plain-mesh entry cannot be trusted for a later swap and is freed.
            if (_cache.Remove(treeId, out DiagramObjectCache disabled))
            {
                if (haveCurrent && !_dirtyIds.Contains(treeId) &&
                    disabled.VegetationSource != null)
                {
                    _otherSeasonEntries[treeId] = disabled;
                }
                else
                {
                    disabled.CleanupGl();
                }
            }

            // With no matching stash the tree has no cache entry at this point, so it draws
            // nothing until the queued rebuild finishes.
            if (replaced == null)
            {
                return SeasonEntrySwap.Rebuild;
            }

            Interlocked.Increment(ref SeasonEntryReuseCountForTests);
            _cache[treeId] = replaced;
            _negativeCache.Remove(treeId);

            // The restored entry decides again whether the id is polled for a display transform.
            if (replaced.CanHaveDynamicTransform)
            {
                _dynamicObjectIds.Add(treeId);
            }
            else
            {
                _dynamicObjectIds.Remove(treeId);
            }

            return SeasonEntrySwap.Reused;
        }

        /// <summary>
        /// Removes and frees any stashed off-season entry for the id; does nothing when none
        /// exists.
        /// </summary>
        private void DropOtherSeasonEntry(Guid objectId)
        {
            if (_otherSeasonEntries.Remove(objectId, out DiagramObjectCache entry))
            {
                entry.CleanupGl();
            }
        }

        private enum SeasonEntrySwap
        {
            Unchanged,
            Reused,
            Rebuild
        }

        /// <summary>
        /// Null when the id has no entry, and also when the entry is not a vegetation build.
        /// </summary>
        internal TreeSeason? GetEntrySeasonForTests(Guid objectId)
        {
            return _cache.TryGetValue(objectId, out DiagramObjectCache entry)
                ? entry.VegetationSource?.Season
                : null;
        }

        /// <summary>
        /// Null when the id has no entry.
        /// </summary>
        internal Line[] GetEntryStaticLinesForTests(Guid objectId)
        {
            return _cache.TryGetValue(objectId, out DiagramObjectCache entry) ? entry.StaticLines : null;
        }

        /// <summary>
        /// Order matters: drawing stops first, the idle handler and events are detached so nothing
        /// re-queues work, then caches and GL ids are released.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
            UnscheduleWarmup();
            ReleaseEventSubscriptions();
            ClearCache();
        }

        /// <summary>
        /// The manager check runs on every call, even when document events are already attached, so
        /// a replaced manager is picked up by StartWarmup or SetActive.
        /// </summary>
        private void EnsureEventSubscriptions()
        {
            EnsureObjectManagerSubscription();
            if (_eventsSubscribed)
            {
                return;
            }

            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            // An undeleted object is handled exactly like a newly added one.
            RhinoDoc.UndeleteRhinoObject += OnObjectAdded;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            RhinoDoc.CloseDocument += OnDocumentClosed;
            _eventsSubscribed = true;
        }

        /// <summary>
        /// Mirror of EnsureEventSubscriptions; safe to call repeatedly.
        /// </summary>
        private void ReleaseEventSubscriptions()
        {
            ReleaseObjectManagerSubscription();
            if (!_eventsSubscribed)
            {
                return;
            }

            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.UndeleteRhinoObject -= OnObjectAdded;
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            RhinoDoc.CloseDocument -= OnDocumentClosed;
            _eventsSubscribed = false;
        }

        private void EnsureObjectManagerSubscription()
        {
            // The object event manager can be replaced; follow the current
            // one so the conduit never stays subscribed to a stale manager.
            ObjectEventManager current = SyrarixData.ObjectEventManager;
            if (ReferenceEquals(_objectEventManager, current))
            {
                return;
            }

            // The old manager is unsubscribed before switching, so at most one manager drives
            // OnRhinoObjectsChanged.
            if (_objectEventManager != null)
            {
                _objectEventManager.RhinoObjectsChanged -= OnRhinoObjectsChanged;
            }

            _objectEventManager = current;
            if (_objectEventManager != null)
            {
                _objectEventManager.RhinoObjectsChanged += OnRhinoObjectsChanged;
            }
        }

        /// <summary>
        /// Called from ReleaseEventSubscriptions only; leaves the field null so the next
        /// EnsureObjectManagerSubscription subscribes afresh.
        /// </summary>
        private void ReleaseObjectManagerSubscription()
        {
            if (_objectEventManager == null)
            {
                return;
            }

            _objectEventManager.RhinoObjectsChanged -= OnRhinoObjectsChanged;
            _objectEventManager = null;
        }

        /// <summary>
        /// Does not queue the object directly; the scene index re-enumeration it triggers decides
        /// whether it is tracked and queues it.
        /// </summary>
        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (e?.TheObject != null)
            {
                MarkSceneCacheDirty(e.ObjectId);
            }
        }

        /// <summary>
        /// The old entry is freed and dropped from the scene list at once; the new id is only
        /// flagged, so it is rebuilt after the next scene index pass.
        /// </summary>
        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Falls back to the event's id when the old object is not supplied.
            Guid oldId = e.OldRhinoObject?.Id ?? e.ObjectId;
            DropOtherSeasonEntry(oldId);
            RemoveEntry(oldId);
            MarkSceneCacheDirty(e.ObjectId);
        }

        /// <summary>
        /// A deleted object needs no rebuild, only removal and a fresh enumeration, so it is not
        /// flagged dirty.
        /// </summary>
        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DropOtherSeasonEntry(e.ObjectId);
            RemoveEntry(e.ObjectId);
            _sceneCacheDirty = true;
            ScheduleWarmup();
        }

        /// <summary>
        /// Attribute edits can change layer or visibility, so the object is re-evaluated by the
        /// next scene index pass.
        /// </summary>
        private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (e?.RhinoObject != null)
            {
                MarkSceneCacheDirty(e.RhinoObject.Id);
            }
        }

        /// <summary>
        /// Reacts only to layer modifications that change IsVisible; colour or name edits leave the
        /// diagram alone.
        /// </summary>
        private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (e?.EventType != LayerTableEventType.Modified)
            {
                return;
            }

            var oldVisible = e.OldState?.IsVisible;
            var newVisible = e.NewState?.IsVisible;
            // Compares nullable values: two missing states count as equal and are ignored, while a
            // missing new state goes to the rebuild branch below.
            if (oldVisible == newVisible)
            {
                return;
            }

            // Visibility off evicts immediately; visibility on rebuilds the
            // scene index lazily (combinatorial layer inheritance makes
            // per-layer lookups impractical).
            if (newVisible == false)
            {
                RemoveHiddenCachedObjects();
            }
            else
            {
                _sceneCacheDirty = true;
                ScheduleWarmup();
            }
        }

        /// <summary>
        /// Batches of changes from the object event manager go through the same path as
        /// MarkObjectsDirty.
        /// </summary>
        private void OnRhinoObjectsChanged(object sender, RhinoObjectsChangedEventArgs e)
        {
            if (e?.HasChanges == true)
            {
                MarkObjectsDirty(e.ChangedObjectIds);
            }
        }

        /// <summary>
        /// The closing document's ids are meaningless afterwards, so everything is dropped and idle
        /// work stops.
        /// </summary>
        private void OnDocumentClosed(object sender, DocumentEventArgs e)
        {
            UnscheduleWarmup();
            ClearCache();
        }

        /// <summary>
        /// Frees one entry and clears the id from every tracking set except the pending queue
        /// itself; a still-queued id is re-evaluated when dequeued. Versions are bumped only if an
        /// entry or a scene-list slot was actually removed.
        /// </summary>
        private void RemoveEntry(Guid objectId, bool removeFromSceneList = true)
        {
            var changed = false;
            if (_cache.TryGetValue(objectId, out DiagramObjectCache removedEntry))
            {
                removedEntry.CleanupGl();
                _cache.Remove(objectId);
                changed = true;
            }

            // Clearing the set lets QueueSceneEntryBuild enqueue the id again later.
            _dirtyIds.Remove(objectId);
            _negativeCache.Remove(objectId);
            _dynamicObjectIds.Remove(objectId);
            _pendingSceneObjectIdSet.Remove(objectId);
            // GetOrCreateEntry passes false to rebuild an entry in place without losing its
            // position in the drawing order.
            if (removeFromSceneList && _sceneObjectIds.Remove(objectId))
            {
                changed = true;
            }

            if (!changed)
            {
                return;
            }

            InvalidateBatches();
            _sceneVersion++;
            _dynamicBatchVersion++;
        }

        /// <summary>
        /// Shared by add, replace and attribute events: forces a rebuild of the id and a fresh
        /// enumeration of the scene.
        /// </summary>
        private void MarkSceneCacheDirty(Guid objectId)
        {
            DropOtherSeasonEntry(objectId);
            _dirtyIds.Add(objectId);
            _negativeCache.Remove(objectId);
            _sceneCacheDirty = true;
            ScheduleWarmup();
        }

        /// <summary>
        /// GL is initialised lazily on the first draw in diagram mode, and GL ids queued by Cleanup
        /// calls are deleted here, inside a draw callback.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            base.PreDrawObjects(e);

            if (!Enabled || e.Viewport == null || !ViewportUsesDiagramMode(e.Viewport))
            {
                return;
            }

            if (!GLWrapper.Initialized)
            {
                GLWrapper.Initialize();
            }

            if (GLWrapper.IsAvailable)
            {
                GLResourceManager.DeletePendingResources();
            }
        }

        /// <summary>
        /// Draws the diagram on top of the shaded scene. Scene index and pending builds are
        /// completed first, so a drawn frame never shows a half-built cache.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);

            if (!Enabled || e.Viewport == null)
            {
                return;
            }

            if (!ViewportUsesDiagramMode(e.Viewport))
            {
                return;
            }

            // With a clip plane active and any analysis manager overriding mesh display, no
            // diagram lines are drawn at all.
            if (ShouldSuppressClippedAnalysisLines(e))
            {
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Re-enumerates only when _sceneCacheDirty is set.
            EnsureSceneIndex(doc);
            if (HasWarmupWork)
            {
                // Drain any pending catch-up work in this draw pass, then
                // draw the finished result.
                CompleteWarmup(doc);
            }
            // Work can remain only when there is no active document, since CompleteWarmup then
            // returns without building; nothing is drawn in that case.
            if (HasWarmupWork)
            {
                return;
            }
            if (_sceneObjectIds.Count == 0)
            {
                return;
            }

            // Runs before batching so an entry whose transform turned on or off moves between the
            // shared batch and the per-entry path in this same frame.
            UpdateDynamicTransforms();

            DisplayPipeline pipeline = e.Display;
            // Depth testing on and writing off: lines are hidden behind shaded geometry but do not
            // occlude each other or anything drawn later.
            using var displayClipScope = new DisplayPipelineClipScope(pipeline, true);
            pipeline.PushDepthTesting(true);
            pipeline.PushDepthWriting(false);

            try
            {
                // Without GL every cached scene entry is drawn through DisplayPipeline.DrawLines
                // instead.
                if (!GLWrapper.IsAvailable)
                {
                    DrawEntriesWithRhinoPipeline(pipeline, e.Viewport);
                    return;
                }

                // These scopes restore GL state and clipping on exit; RestoreOpenGlLinePass undoes
                // the specific settings made by PrepareOpenGlLinePass.
                using var stateScope = new OpenGLStateScope(true);
                using var clippingScope = new OpenGLClippingPlaneScope(e);
                try
                {
                    PrepareOpenGlLinePass(pipeline);
                    LoadModelViewMatrix(pipeline);
                    DrawOpenGlBatches(pipeline, e.Viewport);
                    DrawDynamicOpenGlEntries(pipeline, e.Viewport);
                }
                finally
                {
                    RestoreOpenGlLinePass();
                }
            }
            finally
            {
                pipeline.PopDepthWriting();
                pipeline.PopDepthTesting();
            }
        }

        /// <summary>
        /// Looks the mode up by name on every call; if no mode with that name is installed the
        /// result is false and the conduit draws nothing.
        /// </summary>
        internal static bool ViewportUsesDiagramMode(RhinoViewport viewport)
        {
            DisplayModeDescription diagramMode = DisplayModeDescription.FindByName("syrarix Diagram");
            return diagramMode != null && viewport?.DisplayMode?.Id == diagramMode.Id;
        }

        /// <summary>
        /// Asks for at most one clip plane because only whether any plane is active matters here.
        /// </summary>
        private bool ShouldSuppressClippedAnalysisLines(DrawEventArgs e)
        {
            DisplayClipPlaneProvider.GetActiveClipPlanes(e?.RhinoDoc, e?.Viewport, _clipPlaneScratch, maxCount: 1);
            return _clipPlaneScratch.Count > 0 && HasActiveAnalysisMeshDisplayOverride();
        }

        /// <summary>
        /// True when any manager in the active collection overrides mesh display; false when there
        /// is no active collection.
        /// </summary>
        private static bool HasActiveAnalysisMeshDisplayOverride()
        {
            List<AnalysisManager> activeCollection = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            if (activeCollection == null)
            {
                return false;
            }

            foreach (AnalysisManager analysisManager in activeCollection)
            {
                if (analysisManager.UsesAnalysisMeshDisplayOverride)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the shared batches of all transform-free entries. Static lines and silhouette
        /// candidates depend only on the scene version; the CPU silhouette lines also depend on the
        /// camera.
        /// </summary>
        private void DrawOpenGlBatches(DisplayPipeline pipeline, RhinoViewport viewport)
        {
            GetBatchSignatures(viewport, out int staticSignature, out int silhouetteSignature);

            // Rebuild the shared static batch only when the scene list or any
            // transform-free object's static geometry changed.
            if (!_staticBatchSignatureValid || staticSignature != _staticBatchSignature)
            {
                _staticBatchLines = BuildStaticBatchLines();
                _staticBatchOrigin = CalculateDrawOrigin(_staticBatchLines);
                _staticBatchSignature = staticSignature;
                _staticBatchSignatureValid = true;
            }

            // DrawLineBatch re-uploads only when the array reference or the origin differs from
            // the last upload.
            DrawLineBatch(pipeline, _staticBatchLineBuffers, _staticBatchLines, GlStaticDraw, _staticBatchOrigin);

            // Silhouette edges are precomputed as candidates; the silhouette
            // test runs in a shader from the batch buffers, with a CPU pass
            // as the fallback.
            if (!_silhouetteCandidateBatchSignatureValid || staticSignature != _silhouetteCandidateBatchSignature)
            {
                _silhouetteCandidateBatch = BuildSilhouetteCandidateBatchEdges();
                _silhouetteCandidateBatchOrigin = CalculateDrawOrigin(_silhouetteCandidateBatch);
                _silhouetteCandidateBatchSignature = staticSignature;
                _silhouetteCandidateBatchSignatureValid = true;
            }

            // A false result means the shader is unavailable or the upload failed, so silhouettes
            // are then computed on the CPU from the same entries.
            if (!DrawSilhouetteCandidateBatch(pipeline, viewport))
            {
                DrawCpuSilhouetteBatch(pipeline, viewport, silhouetteSignature);
            }
        }

        /// <summary>
        /// Rebuilds the CPU silhouette batch when the scene or the camera moved past its
        /// thresholds. Each entry also caches its own result under a quantized camera signature, so
        /// unchanged entries hand back their previous array.
        /// </summary>
        private void DrawCpuSilhouetteBatch(DisplayPipeline pipeline, RhinoViewport viewport, int silhouetteSignature)
        {
            if (!_silhouetteBatchSignatureValid || silhouetteSignature != _silhouetteBatchSignature)
            {
                _silhouetteBatchLines = BuildSilhouetteBatchLines(viewport);
                _silhouetteBatchOrigin = CalculateDrawOrigin(_silhouetteBatchLines);
                _silhouetteBatchSignature = silhouetteSignature;
                _silhouetteBatchSignatureValid = true;
            }

            // Dynamic usage because these contents change with the view.
            DrawLineBatch(pipeline, _silhouetteBatchLineBuffers, _silhouetteBatchLines, GlDynamicDraw, _silhouetteBatchOrigin);
        }

        /// <summary>
        /// Returns true when there is nothing to draw so the caller does not fall back to the CPU
        /// pass for an empty batch.
        /// </summary>
        private bool DrawSilhouetteCandidateBatch(DisplayPipeline pipeline, RhinoViewport viewport)
        {
            if (_silhouetteCandidateBatch == null || _silhouetteCandidateBatch.Length == 0)
            {
                return true;
            }

            Point3d origin = _silhouetteCandidateBatchOrigin;
            // Vertices were stored relative to the origin, so the pipeline is translated back by
            // it. The modelview matrix is reloaded after the push and again after the pop so the
            // GL matrix follows the pipeline's transform stack.
            var modelTransform = Transform.Translation(origin.X, origin.Y, origin.Z);
            pipeline.PushModelTransform(modelTransform);
            try
            {
                LoadModelViewMatrix(pipeline);
                // The model transform is passed so the shader's camera can be expressed in the
                // origin-relative space of the vertices.
                return _silhouetteCandidateBuffers.Draw(
                    _silhouetteCandidateBatch,
                    viewport,
                    EdgeColor,
                    origin,
                    modelTransform,
                    out _);
            }
            finally
            {
                pipeline.PopModelTransform();
                LoadModelViewMatrix(pipeline);
            }
        }

        /// <summary>
        /// Returns whether an upload happened, not whether anything was drawn; callers ignore the
        /// value. Uses the same translate-and-reload pattern as DrawSilhouetteCandidateBatch.
        /// </summary>
        private static bool DrawLineBatch(
            DisplayPipeline pipeline,
            DiagramLineBuffers buffers,
            Line[] lines,
            uint usage,
            Point3d origin)
        {
            if (lines == null || lines.Length == 0)
            {
                return false;
            }

            var modelTransform = Transform.Translation(origin.X, origin.Y, origin.Z);
            pipeline.PushModelTransform(modelTransform);
            try
            {
                LoadModelViewMatrix(pipeline);
                return buffers.Draw(lines, usage, origin);
            }
            finally
            {
                pipeline.PopModelTransform();
                LoadModelViewMatrix(pipeline);
            }
        }

        /// <summary>
        /// Two passes over the scene list, first summing counts and then copying, so the batch is
        /// allocated once at its exact size. Both passes filter through TryGetBatchEntry, which
        /// keeps the totals consistent, and the order follows _sceneObjectIds.
        /// </summary>
        private EdgeSegment[] BuildSilhouetteCandidateBatchEdges()
        {
            var total = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    total += entry.SilhouetteCandidateCount;
                }
            }

            if (total == 0)
            {
                return Array.Empty<EdgeSegment>();
            }

            var batch = new EdgeSegment[total];
            var offset = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (!TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    continue;
                }

                EdgeSegment[] candidates = entry.SilhouetteCandidates;
                if (candidates.Length == 0)
                {
                    continue;
                }

                Array.Copy(candidates, 0, batch, offset, candidates.Length);
                offset += candidates.Length;
            }

            return batch;
        }

        /// <summary>
        /// Only entries whose transform differs from identity; the rest are already inside the
        /// shared batches.
        /// </summary>
        private void DrawDynamicOpenGlEntries(DisplayPipeline pipeline, RhinoViewport viewport)
        {
            foreach (Guid objectId in _dynamicObjectIds)
            {
                if (!_cache.TryGetValue(objectId, out DiagramObjectCache entry) || !HasDynamicTransform(entry))
                {
                    continue;
                }

                DrawDynamicEntryOpenGl(pipeline, viewport, entry);
            }
        }

        /// <summary>
        /// Same sum-then-copy scheme as BuildSilhouetteCandidateBatchEdges, over each entry's
        /// prebuilt static lines.
        /// </summary>
        private Line[] BuildStaticBatchLines()
        {
            var total = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    total += entry.StaticLineCount;
                }
            }

            if (total == 0)
            {
                return Array.Empty<Line>();
            }

            var batch = new Line[total];
            var offset = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (!TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    continue;
                }

                Line[] staticLines = entry.StaticLines;
                if (staticLines.Length == 0)
                {
                    continue;
                }

                Array.Copy(staticLines, 0, batch, offset, staticLines.Length);
                offset += staticLines.Length;
            }

            return batch;
        }

        /// <summary>
        /// The second GetSilhouetteLines call per entry returns the cached array from the first,
        /// since the view and transform have not changed in between.
        /// </summary>
        private Line[] BuildSilhouetteBatchLines(RhinoViewport viewport)
        {
            var total = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    total += entry.GetSilhouetteLines(viewport).Length;
                }
            }

            if (total == 0)
            {
                return Array.Empty<Line>();
            }

            var batch = new Line[total];
            var offset = 0;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (!TryGetBatchEntry(objectId, out DiagramObjectCache entry))
                {
                    continue;
                }

                Line[] silhouetteLines = entry.GetSilhouetteLines(viewport);
                if (silhouetteLines.Length == 0)
                {
                    continue;
                }

                Array.Copy(silhouetteLines, 0, batch, offset, silhouetteLines.Length);
                offset += silhouetteLines.Length;
            }

            return batch;
        }

        /// <summary>
        /// Static signature hashes only the scene version; silhouette signature hashes the scene
        /// version and the view version. Orbiting the camera by a degree changes the view version
        /// and so only the silhouette signature.
        /// </summary>
        private void GetBatchSignatures(RhinoViewport viewport, out int staticSignature, out int silhouetteSignature)
        {
            var hash = new HashCode();
            // Static geometry changes only with the scene set or cache.
            staticSignature = GetStaticBatchSignature();

            // The silhouette batch also depends on the view.
            hash.Add(_sceneVersion);

            hash.Add(GetSilhouetteViewVersion(viewport));
            silhouetteSignature = hash.ToHashCode();
        }

        private int GetStaticBatchSignature()
        {
            var hash = new HashCode();
            hash.Add(_sceneVersion);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Returns a counter that advances only for a significant camera change. A camera direction
        /// that cannot be unitized leaves it as is, and the first call only records the state.
        /// Parallel views ignore position because their view vector does not depend on it.
        /// </summary>
        private int GetSilhouetteViewVersion(RhinoViewport viewport)
        {
            Point3d camera = viewport.CameraLocation;
            Vector3d cameraZ = viewport.CameraZ;
            var isParallel = viewport.IsParallelProjection;
            if (!cameraZ.Unitize())
            {
                return _silhouetteViewVersion;
            }

            if (!_silhouetteViewStateValid)
            {
                CaptureSilhouetteViewState(isParallel, cameraZ, camera);
                return _silhouetteViewVersion;
            }

            // A switch between parallel and perspective, or a turn past the direction threshold,
            // always counts as a change.
            var shouldUpdate = _silhouetteViewIsParallel != isParallel
                || Dot(_silhouetteViewCameraZ, cameraZ) < SilhouetteDirectionDotThreshold;

            if (!shouldUpdate && !isParallel)
            {
                var positionTolerance = GetSilhouettePositionTolerance(viewport);
                shouldUpdate = !_silhouetteViewCamera.IsValid
                    || camera.DistanceTo(_silhouetteViewCamera) > positionTolerance;
            }

            if (shouldUpdate)
            {
                _silhouetteViewVersion++;
                CaptureSilhouetteViewState(isParallel, cameraZ, camera);
            }

            return _silhouetteViewVersion;
        }

        private void CaptureSilhouetteViewState(bool isParallel, Vector3d cameraZ, Point3d camera)
        {
            _silhouetteViewStateValid = true;
            _silhouetteViewIsParallel = isParallel;
            _silhouetteViewCameraZ = cameraZ;
            _silhouetteViewCamera = camera;
        }

        /// <summary>
        /// Scales the perspective position tolerance with the distance to the target, falling back
        /// to the minimum for an invalid or zero distance.
        /// </summary>
        private static double GetSilhouettePositionTolerance(RhinoViewport viewport)
        {
            var distanceToTarget = viewport.CameraLocation.DistanceTo(viewport.CameraTarget);
            if (double.IsNaN(distanceToTarget) || double.IsInfinity(distanceToTarget) || distanceToTarget <= 0.0)
            {
                return SilhouettePerspectiveMinPositionTolerance;
            }

            return Math.Max(
                SilhouettePerspectiveMinPositionTolerance,
                distanceToTarget * SilhouettePerspectivePositionToleranceFactor);
        }

        /// <summary>
        /// An entry goes into the shared batches only when it is cached, not preview-suppressed and
        /// has no active display transform.
        /// </summary>
        private bool TryGetBatchEntry(Guid objectId, out DiagramObjectCache entry)
        {
            entry = null;
            if (_previewSuppressedIds.Contains(objectId))
            {
                return false;
            }

            if (!_cache.TryGetValue(objectId, out DiagramObjectCache candidateEntry))
            {
                return false;
            }

            if (HasDynamicTransform(candidateEntry))
            {
                return false;
            }

            entry = candidateEntry;
            return true;
        }

        /// <summary>
        /// Excludes or restores one object in the shared batches. HashSet Add and Remove report
        /// whether the set changed, so a repeated request causes no rebuild.
        /// </summary>
        internal void SetPreviewSuppressed(Guid objectId, bool suppressed)
        {
            if (objectId == Guid.Empty)
            {
                return;
            }

            if (!(suppressed ? _previewSuppressedIds.Add(objectId) : _previewSuppressedIds.Remove(objectId)))
            {
                return;
            }

            InvalidateBatches();
            _sceneVersion++;
        }

        /// <summary>
        /// An invalid transform is treated like identity.
        /// </summary>
        private static bool HasDynamicTransform(DiagramObjectCache entry)
        {
            return entry.DynamicTransform.IsValid && entry.DynamicTransform != Transform.Identity;
        }

        /// <summary>
        /// Dropping the arrays as well as the flags means the next build produces new array
        /// references, which forces the GPU buffers to re-upload.
        /// </summary>
        private void InvalidateBatches()
        {
            _staticBatchSignatureValid = false;
            _silhouetteBatchSignatureValid = false;
            _silhouetteCandidateBatchSignatureValid = false;
            _staticBatchLines = Array.Empty<Line>();
            _silhouetteBatchLines = Array.Empty<Line>();
            _silhouetteCandidateBatch = Array.Empty<EdgeSegment>();
        }

        /// <summary>
        /// Centre of the lines' bounding box, used to keep float vertex offsets small. Lines from
        /// (1000,0,0) to (1002,0,0) give origin (1001,0,0), so the uploaded coordinates are ±1
        /// instead of about 1000.
        /// </summary>
        private static Point3d CalculateDrawOrigin(Line[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return Point3d.Origin;
            }

            BoundingBox bbox = BoundingBox.Empty;
            foreach (Line line in lines)
            {
                bbox.Union(line.From);
                bbox.Union(line.To);
            }

            return bbox.IsValid ? bbox.Center : Point3d.Origin;
        }

        private static Point3d CalculateDrawOrigin(EdgeSegment[] edges)
        {
            if (edges == null || edges.Length == 0)
            {
                return Point3d.Origin;
            }

            BoundingBox bbox = BoundingBox.Empty;
            foreach (EdgeSegment edge in edges)
            {
                bbox.Union(edge.From);
                bbox.Union(edge.To);
            }

            return bbox.IsValid ? bbox.Center : Point3d.Origin;
        }

        /// <summary>
        /// Per-axis tolerance of 2^-32. An unset point never compares close, so the first upload
        /// after Cleanup always happens.
        /// </summary>
        private static bool PointsAreClose(Point3d a, Point3d b)
        {
            if (!a.IsValid || !b.IsValid)
            {
                return false;
            }

            const double tolerance = 1.0 / 4294967296.0;
            return Math.Abs(a.X - b.X) <= tolerance
                && Math.Abs(a.Y - b.Y) <= tolerance
                && Math.Abs(a.Z - b.Z) <= tolerance;
        }

        /// <summary>
        /// Fallback path drawing every cached scene entry, dynamic ones included, in scene order.
        /// </summary>
        private void DrawEntriesWithRhinoPipeline(DisplayPipeline pipeline, RhinoViewport viewport)
        {
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (_cache.TryGetValue(objectId, out DiagramObjectCache entry))
                {
                    DrawEntryWithRhinoPipeline(pipeline, viewport, entry);
                }
            }
        }

        /// <summary>
        /// Puts the fixed-function pipeline into plain unlit line drawing. LEQUAL lets lines lying
        /// exactly on a shaded surface pass where their depth equals the stored depth.
        /// </summary>
        private static void PrepareOpenGlLinePass(DisplayPipeline pipeline)
        {
            GLWrapper.glUseProgram(0);
            GLWrapper.glDisable(GlTexture2D);
            GLWrapper.glDisable(GlLighting);
            GLWrapper.glDisable(GlBlend);
            GLWrapper.glDepthFunc(GlLequal);
            GLWrapper.glLineWidth(1f);
            GLWrapper.glColor4f(EdgeColor.R / 255f, EdgeColor.G / 255f, EdgeColor.B / 255f, 1f);

            GLWrapper.glMatrixMode(GlProjection);
            // Projection comes from the pipeline; the modelview is loaded separately before each
            // batch.
            GLWrapper.glLoadMatrixf(pipeline.GetOpenGLCameraToClip());
        }

        /// <summary>
        /// Resets bindings and client state left by the buffers, and returns line width, color and
        /// depth function to the values set here.
        /// </summary>
        private static void RestoreOpenGlLinePass()
        {
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindBuffer(GlArrayBuffer, 0);
            GLWrapper.glDisableClientState(GlVertexArray);
            GLWrapper.glLineWidth(1f);
            GLWrapper.glColor4f(1f, 1f, 1f, 1f);
            GLWrapper.glDepthFunc(GlLess);
        }

        /// <summary>
        /// Entry vertices are relative to DrawOrigin, so the combined transform first translates
        /// them back to world space and then applies the display transform: Transform
        /// multiplication applies the right-hand factor first.
        /// </summary>
        private static void DrawDynamicEntryOpenGl(DisplayPipeline pipeline, RhinoViewport viewport, DiagramObjectCache entry)
        {
            Point3d origin = entry.DrawOrigin;
            var modelTransform = Transform.Translation(origin.X, origin.Y, origin.Z);
            Transform cumulativeTransform = entry.DynamicTransform * modelTransform;

            pipeline.PushModelTransform(cumulativeTransform);
            try
            {
                LoadModelViewMatrix(pipeline);
                entry.DrawOpenGl(viewport);
            }
            finally
            {
                pipeline.PopModelTransform();
                LoadModelViewMatrix(pipeline);
            }
        }

        /// <summary>
        /// Loads the pipeline's current world-to-camera matrix into the GL modelview slot; called
        /// again after every push and pop.
        /// </summary>
        private static void LoadModelViewMatrix(DisplayPipeline pipeline)
        {
            GLWrapper.glMatrixMode(GlModelView);
            GLWrapper.glLoadMatrixf(pipeline.GetOpenGLWorldToCamera(true));
        }

        /// <summary>
        /// Entry lines are in world space, so only the display transform needs pushing here.
        /// </summary>
        private static void DrawEntryWithRhinoPipeline(DisplayPipeline pipeline, RhinoViewport viewport, DiagramObjectCache entry)
        {
            var hasDynamic = HasDynamicTransform(entry);
            if (hasDynamic)
            {
                pipeline.PushModelTransform(entry.DynamicTransform);
            }

            try
            {
                DrawEdges(pipeline, entry, viewport);
            }
            finally
            {
                if (hasDynamic)
                {
                    pipeline.PopModelTransform();
                }
            }
        }

        /// <summary>
        /// Both line sets are drawn with the same color and thickness; silhouettes are computed for
        /// this viewport.
        /// </summary>
        private static void DrawEdges(DisplayPipeline pipeline, DiagramObjectCache entry, RhinoViewport viewport)
        {
            Line[] staticLines = entry.StaticLines;
            if (staticLines.Length > 0)
            {
                pipeline.DrawLines(staticLines, EdgeColor, EdgeThickness);
            }

            Line[] silhouetteLines = entry.GetSilhouetteLines(viewport);
            if (silhouetteLines.Length > 0)
            {
                pipeline.DrawLines(silhouetteLines, EdgeColor, EdgeThickness);
            }
        }

        /// <summary>
        /// Returns the cached entry when it is clean. The Remove call in the condition consumes the
        /// dirty flag, so a dirty cached id falls through to a rebuild. A failed build adds the id
        /// to the failure cache and returns null; a successful one invalidates batches and bumps
        /// versions.
        /// </summary>
        private DiagramObjectCache GetOrCreateEntry(RhinoObject obj)
        {
            Guid objectId = obj.Id;
            if (_cache.TryGetValue(objectId, out DiagramObjectCache entry)
                && !_dirtyIds.Remove(objectId))
            {
                return entry;
            }

            // The scene list keeps the id so a rebuilt entry keeps its drawing position.
            RemoveEntry(objectId, removeFromSceneList: false);
            // Needed for ids with no cached entry, whose dirty flag the condition above never
            // reached.
            _dirtyIds.Remove(objectId);
            _negativeCache.Remove(objectId);
            if (!TryBuildEntry(obj, out entry))
            {
                _negativeCache.Add(objectId);
                return null;
            }

            _cache[objectId] = entry;

            if (entry.CanHaveDynamicTransform)
            {
                _dynamicObjectIds.Add(objectId);
            }
            else
            {
                _dynamicObjectIds.Remove(objectId);
            }

            InvalidateBatches();
            _sceneVersion++;
            _dynamicBatchVersion++;

            return entry;
        }

        /// <summary>
        /// Same rebuild rules as GetOrCreateEntry, but Grasshopper entries never carry a display
        /// transform, so the id always leaves the dynamic set.
        /// </summary>
        private DiagramObjectCache GetOrCreateGrasshopperEntry(Guid id, Mesh worldMesh)
        {
            if (_cache.TryGetValue(id, out DiagramObjectCache entry)
                && !_dirtyIds.Remove(id))
            {
                return entry;
            }

            RemoveEntry(id, removeFromSceneList: false);
            _dirtyIds.Remove(id);
            _negativeCache.Remove(id);
            if (!TryBuildGrasshopperEntry(id, worldMesh, out entry))
            {
                _negativeCache.Add(id);
                return null;
            }

            _cache[id] = entry;
            _dynamicObjectIds.Remove(id);
            InvalidateBatches();
            _sceneVersion++;
            _dynamicBatchVersion++;

            return entry;
        }

        /// <summary>
        /// Selector helper objects and layout-space objects are never tracked.
        /// </summary>
        private static bool ShouldTrackObject(RhinoObject obj)
        {
            if (obj is SyrarixSelector)
            {
                return false;
            }

            if ((obj.ObjectType & SupportedObjectTypes) == ObjectType.None)
            {
                return false;
            }

            // Page-space objects are authored in layout coordinates; keep
            // them out of the model-space diagram.
            if (obj.IsPageSpaceObject())
            {
                return false;
            }

            // Visibility is resolved with the vegetation helper for every object type.
            return VegetationElement.IsEffectivelyVisible(obj);
        }

        /// <summary>
        /// Evicts scene ids that are now hidden. Registered vegetation visibility wins when the
        /// scene element manager knows the id; otherwise the live document object decides, and a
        /// missing object counts as hidden.
        /// </summary>
        private void RemoveHiddenCachedObjects()
        {
            if (_sceneObjectIds.Count == 0 && _cache.Count == 0)
            {
                return;
            }

            var removed = new List<Guid>();
            SceneElementManager sceneElementManager = SyrarixData.SceneElementManager;
            foreach (Guid objectId in _sceneObjectIds)
            {
                if (sceneElementManager != null
                    && sceneElementManager.TryGetRegisteredVegetationVisibility(objectId, out bool isVisible))
                {
                    if (!isVisible)
                    {
                        removed.Add(objectId);
                    }

                    continue;
                }

                // No registered visibility for this id; resolve it against
                // the live document.
                RhinoObject rhinoObject = RhinoDoc.ActiveDoc?.Objects.FindId(objectId);
                if (rhinoObject == null
                    || !VegetationElement.IsEffectivelyVisible(rhinoObject))
                {
                    removed.Add(objectId);
                }
            }

            // Removal is deferred because RemoveEntry edits _sceneObjectIds, which the loop above
            // walks.
            foreach (Guid objectId in removed)
            {
                RemoveEntry(objectId);
            }
        }

        /// <summary>
        /// Rebuilds the ordered scene list from the document and the live Grasshopper ids, queues
        /// anything that needs building and evicts cached ids no longer present. It runs only while
        /// _sceneCacheDirty is set and clears that flag at the end.
        /// </summary>
        private void EnsureSceneIndex(RhinoDoc doc)
        {
            if (!_sceneCacheDirty || doc == null)
            {
                return;
            }

            var sceneIds = new HashSet<Guid>();
            var orderedSceneIds = new List<Guid>();
            // Locked objects are included; hidden, deleted, reference, phantom and light objects,
            // grips and block definition geometry are not.
            var objectSettings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = SupportedObjectTypes,
                NormalObjects = true,
                LockedObjects = true,
                IdefObjects = false,
                IncludeGrips = false,
                IncludeLights = false,
                IncludePhantoms = false,
                DeletedObjects = false,
                HiddenObjects = false,
                ReferenceObjects = false,
                VisibleFilter = true
            };

            foreach (RhinoObject obj in doc.Objects.GetObjectList(objectSettings))
            {
                if (!ShouldTrackObject(obj))
                {
                    continue;
                }

                Guid objectId = obj.Id;
                sceneIds.Add(objectId);
                // Known failures stay in sceneIds so they are not treated as removed, but they are
                // left out of the drawing list and the queue.
                if (_negativeCache.Contains(objectId) && !_dirtyIds.Contains(objectId))
                {
                    continue;
                }

                orderedSceneIds.Add(objectId);
                // No-op for clean cached ids, so a re-enumeration only queues new or dirty
                // objects.
                QueueSceneEntryBuild(objectId);
            }

            // Live Grasshopper geometry has no document object; treat it as
            // scene content as well.
            foreach (Guid objectId in GrasshopperGeometryBridge.GetLiveGeometryIds())
            {
                if (!sceneIds.Add(objectId))
                {
                    continue;
                }

                if (_negativeCache.Contains(objectId) && !_dirtyIds.Contains(objectId))
                {
                    continue;
                }

                orderedSceneIds.Add(objectId);
                QueueSceneEntryBuild(objectId);
            }

            var removedIds = new List<Guid>();
            // Collected first because RemoveEntry edits _cache, which this loop enumerates.
            foreach (Guid objectId in _cache.Keys)
            {
                if (!sceneIds.Contains(objectId))
                {
                    removedIds.Add(objectId);
                }
            }

            foreach (Guid removedId in removedIds)
            {
                RemoveEntry(removedId);
            }

            // The list may include queued ids not yet built; batch building skips them until their
            // entries exist.
            if (!SequenceEqual(_sceneObjectIds, orderedSceneIds))
            {
                InvalidateBatches();
                _sceneVersion++;
                _dynamicBatchVersion++;
            }

            _sceneObjectIds.Clear();
            _sceneObjectIds.AddRange(orderedSceneIds);
            _sceneCacheDirty = false;
        }

        /// <summary>
        /// Refuses ids already waiting and ids with a clean cached entry.
        /// </summary>
        private void QueueSceneEntryBuild(Guid objectId)
        {
            if (_pendingSceneObjectIdSet.Contains(objectId))
            {
                return;
            }

            if (_cache.ContainsKey(objectId) && !_dirtyIds.Contains(objectId))
            {
                return;
            }

            _pendingSceneObjectIds.Enqueue(objectId);
            _pendingSceneObjectIdSet.Add(objectId);
        }

        /// <summary>
        /// Idempotent; the handler detaches itself once no work remains.
        /// </summary>
        private void ScheduleWarmup()
        {
            if (_warmupIdleSubscribed)
            {
                return;
            }

            RhinoApp.Idle += OnWarmupIdle;
            _warmupIdleSubscribed = true;
        }

        private void UnscheduleWarmup()
        {
            if (!_warmupIdleSubscribed)
            {
                return;
            }

            RhinoApp.Idle -= OnWarmupIdle;
            _warmupIdleSubscribed = false;
        }

        /// <summary>
        /// True while the scene needs enumerating or any id waits to be built.
        /// </summary>
        private bool HasWarmupWork => _sceneCacheDirty || _pendingSceneObjectIds.Count > 0;

        /// <summary>
        /// Drives background building. It stops when the panel is hidden or no document is open,
        /// prepares batches and unsubscribes once all work is done.
        /// </summary>
        private void OnWarmupIdle(object sender, EventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                UnscheduleWarmup();
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                UnscheduleWarmup();
                return;
            }

            EnsureSceneIndex(doc);

            if (Enabled)
            {
                // While the conduit draws, finish the catch-up in one go;
                // otherwise build in small idle slices.
                CompleteWarmup(doc);
            }
            else
            {
                BuildQueuedEntries(doc, WarmupIdleObjectLimit, WarmupIdleBudgetMs);
            }

            var stillWorking = HasWarmupWork;
            if (!stillWorking)
            {
                // Building the batches here keeps that cost out of the next draw.
                PrepareWarmupBatches();
            }

            if (!stillWorking)
            {
                UnscheduleWarmup();
            }

            // Repaint once the catch-up is complete so the finished diagram
            // shows up.
            if (Enabled && !stillWorking)
            {
                // Only a visible conduit needs a repaint; a disabled one is still just warming up.
                doc?.Views.ActiveView?.Redraw();
            }
        }

        /// <summary>
        /// Runs without a time or count limit until the queue is empty; it also prepares batches
        /// and stops the idle handler when nothing remains.
        /// </summary>
        private void CompleteWarmup(RhinoDoc doc)
        {
            if (doc == null)
            {
                return;
            }

            EnsureSceneIndex(doc);
            while (_pendingSceneObjectIds.Count > 0)
            {
                BuildQueuedEntries(doc, int.MaxValue, double.PositiveInfinity);
            }

            if (!HasWarmupWork)
            {
                PrepareWarmupBatches();
                UnscheduleWarmup();
            }
        }

        /// <summary>
        /// Dequeues ids until the queue is empty, the object limit is reached or the time budget is
        /// spent. Each dequeued id counts toward the limit, whether it is built, skipped or
        /// removed.
        /// </summary>
        private void BuildQueuedEntries(RhinoDoc doc, int objectLimit, double budgetMs)
        {
            if (doc == null || _pendingSceneObjectIds.Count == 0)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            var processed = 0;
            while (_pendingSceneObjectIds.Count > 0
                   && processed < objectLimit
                   && stopwatch.Elapsed.TotalMilliseconds < budgetMs)
            {
                Guid objectId = _pendingSceneObjectIds.Dequeue();
                // Cleared on dequeue so the id can be queued again while this call is still
                // running.
                _pendingSceneObjectIdSet.Remove(objectId);

                RhinoObject obj = doc.Objects.FindId(objectId);
                // Live Grasshopper-generated geometry has no RhinoObject;
                // build its diagram entry straight off the bound mesh.
                if (obj == null
                    && GrasshopperGeometryBridge.TryGetLiveGeometry(objectId, out Mesh liveWorldMesh))
                {
                    // A Grasshopper id that failed before and was not marked dirty is skipped, but
                    // still counts as processed.
                    if (!_negativeCache.Contains(objectId) || _dirtyIds.Contains(objectId))
                    {
                        // A failed build takes the id out of the drawing list so batches never
                        // refer to it.
                        if (GetOrCreateGrasshopperEntry(objectId, liveWorldMesh) == null
                            && _sceneObjectIds.Remove(objectId))
                        {
                            InvalidateBatches();
                            _sceneVersion++;
                            _dynamicBatchVersion++;
                        }
                    }

                    processed++;
                    continue;
                }

                // Objects deleted or no longer trackable since they were queued are evicted
                // instead of built.
                if (obj == null || !ShouldTrackObject(obj))
                {
                    RemoveEntry(objectId);
                    processed++;
                    continue;
                }

                if (_negativeCache.Contains(objectId) && !_dirtyIds.Contains(objectId))
                {
                    processed++;
                    continue;
                }

                // A null result means the build failed; the id is then dropped from the scene list
                // and batches are invalidated.
                if (GetOrCreateEntry(obj) == null && _sceneObjectIds.Remove(objectId))
                {
                    InvalidateBatches();
                    _sceneVersion++;
                    _dynamicBatchVersion++;
                }

                processed++;
            }
        }

        /// <summary>
        /// Prebuilds the static and candidate batches with the same signature DrawOpenGlBatches
        /// checks, so the first draw finds them valid. The CPU silhouette batch is left alone
        /// because it depends on the camera.
        /// </summary>
        private void PrepareWarmupBatches()
        {
            var staticSignature = GetStaticBatchSignature();

            if (!_staticBatchSignatureValid || staticSignature != _staticBatchSignature)
            {
                _staticBatchLines = BuildStaticBatchLines();
                _staticBatchOrigin = CalculateDrawOrigin(_staticBatchLines);
                _staticBatchSignature = staticSignature;
                _staticBatchSignatureValid = true;
            }

            if (!_silhouetteCandidateBatchSignatureValid || staticSignature != _silhouetteCandidateBatchSignature)
            {
                _silhouetteCandidateBatch = BuildSilhouetteCandidateBatchEdges();
                _silhouetteCandidateBatchOrigin = CalculateDrawOrigin(_silhouetteCandidateBatch);
                _silhouetteCandidateBatchSignature = staticSignature;
                _silhouetteCandidateBatchSignatureValid = true;
            }
        }

        /// <summary>
        /// Order-sensitive comparison: the same ids in a different order still count as a change.
        /// </summary>
        private static bool SequenceEqual(List<Guid> a, List<Guid> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Polls the current display transform for each dynamic id, using identity when there is
        /// none. Batches are invalidated only when an entry crosses between identity and
        /// non-identity, since that moves it between the batch and per-entry paths.
        /// </summary>
        private void UpdateDynamicTransforms()
        {
            if (_dynamicObjectIds.Count == 0)
            {
                return;
            }

            foreach (Guid objectId in _dynamicObjectIds)
            {
                if (!_cache.TryGetValue(objectId, out DiagramObjectCache entry))
                {
                    continue;
                }

                var previousHasDynamic = HasDynamicTransform(entry);
                entry.DynamicTransform = VegetationElement.TryGetActiveDisplayTransform(objectId, out Transform transform)
                    ? transform
                    : Transform.Identity;

                if (previousHasDynamic != HasDynamicTransform(entry))
                {
                    InvalidateBatches();
                    _dynamicBatchVersion++;
                }
            }
        }

        /// <summary>
        /// Analysis meshes shown by an active manager are skipped. Vegetation first tries the
        /// instance-based build and falls back to the object's render mesh, keeping the vegetation
        /// flag so the fallback entry can still carry a display transform.
        /// </summary>
        private static bool TryBuildEntry(RhinoObject obj, out DiagramObjectCache entry)
        {
            entry = null;
            if (IsActiveAnalysisMeshObject(obj?.Id ?? Guid.Empty))
            {
                return false;
            }

            if (obj is VegetationElement vegetation
                && TryBuildVegetationInstanceEntry(vegetation, out entry))
            {
                return true;
            }

            Mesh mesh;
            try
            {
                // Any exception while getting the mesh counts as a failed build. The duplicate is
                // owned by TryBuildMeshEntry, which disposes it.
                mesh = obj.ExtractRenderMesh()?.DuplicateMesh();
            }
            catch
            {
                return false;
            }

            return TryBuildMeshEntry(mesh, obj is VegetationElement, out entry);
        }

        /// <summary>
        /// Builds from a duplicate of the bound world mesh, so the caller's mesh is neither changed
        /// nor disposed.
        /// </summary>
        private static bool TryBuildGrasshopperEntry(Guid id, Mesh worldMesh, out DiagramObjectCache entry)
        {
            entry = null;
            if (IsActiveAnalysisMeshObject(id))
            {
                return false;
            }

            return TryBuildMeshEntry(worldMesh?.DuplicateMesh(), isVegetation: false, out entry);
        }

        /// <summary>
        /// Triangulates the mesh, computes face normals and sorts each topology edge into static
        /// lines or silhouette candidates, then trims both sets to their caps. The mesh is owned by
        /// this method and disposed on every path, including the early returns.
        /// </summary>
        private static bool TryBuildMeshEntry(Mesh mesh, bool isVegetation, out DiagramObjectCache entry)
        {
            entry = null;
            if (mesh == null)
            {
                return false;
            }

            try
            {
                mesh.Faces.ConvertQuadsToTriangles();
                // Checked after triangulation; an empty mesh makes no entry.
                if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                {
                    return false;
                }

                mesh.FaceNormals.ComputeFaceNormals();

                var staticEdges = new List<EdgeSegment>();
                var silhouetteCandidates = new List<EdgeSegment>();
                MeshTopologyEdgeList topologyEdges = mesh.TopologyEdges;

                for (var i = 0; i < topologyEdges.Count; i++)
                {
                    Line line = topologyEdges.EdgeLine(i);
                    if (line.Length <= MinEdgeLength)
                    {
                        continue;
                    }

                    int[] connectedFaces = topologyEdges.GetConnectedFaces(i);
                    if (connectedFaces == null || connectedFaces.Length == 0)
                    {
                        continue;
                    }

                    EdgeSegment edgeSegment = BuildEdgeSegment(mesh, line, connectedFaces);
                    if (!edgeSegment.IsValid)
                    {
                        continue;
                    }

                    // Boundary edges with one face and non-manifold edges with three or more are
                    // always static lines.
                    if (connectedFaces.Length != 2)
                    {
                        staticEdges.Add(edgeSegment);
                        continue;
                    }

                    if (ShouldDrawCreaseEdge(edgeSegment))
                    {
                        staticEdges.Add(edgeSegment);
                    }
                    else
                    {
                        silhouetteCandidates.Add(edgeSegment);
                    }
                }

                TrimExpensiveEdgeSets(staticEdges, silhouetteCandidates);

                // An entry with no edges at all counts as a failed build.
                if (staticEdges.Count == 0 && silhouetteCandidates.Count == 0)
                {
                    return false;
                }

                // The vegetation flag becomes canHaveDynamicTransform.
                entry = new DiagramObjectCache(staticEdges.ToArray(), silhouetteCandidates.ToArray(), isVegetation);
                return true;
            }
            finally
            {
                mesh.Dispose();
            }
        }

        /// <summary>
        /// True only when some manager with the mesh display override holds an analysis mesh under
        /// this id.
        /// </summary>
        private static bool IsActiveAnalysisMeshObject(Guid id)
        {
            if (id == Guid.Empty)
            {
                return false;
            }

            List<AnalysisManager> activeCollection = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            if (activeCollection == null)
            {
                return false;
            }

            foreach (AnalysisManager analysisManager in activeCollection)
            {
                if (analysisManager.UsesAnalysisMeshDisplayOverride
                    && analysisManager.AnalysisMeshesContainsKey(id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one entry holding sampled edges from every placed instance of every variant, in
        /// world space. Budgets scale with the placement count and are shared out between variants
        /// by instance count, and between trunk and crown within a variant.
        /// </summary>
        private static bool TryBuildVegetationInstanceEntry(VegetationElement vegetation, out DiagramObjectCache entry)
        {
            entry = null;
            if (vegetation == null
                || !vegetation.TryGetInstanceDrawSource(
                    out VegetationMeshGeometry[] prototypes,
                    out VegetationElement.VegetationInstanceDrawData drawData)
                || prototypes == null
                || drawData?.TransformsByVariant == null)
            {
                return false;
            }

            // At least 1, so the budgets and the proportional shares never divide by zero.
            var totalInstances = Math.Max(1, drawData.PlacementCount);
            var maxStaticEdges = GetVegetationTotalEdgeBudget(
                totalInstances,
                VegetationStaticEdgesPerInstance,
                MaxStaticEdgesPerObject,
                MaxVegetationStaticEdgesPerObject);
            var maxSilhouetteEdges = GetVegetationTotalEdgeBudget(
                totalInstances,
                VegetationSilhouetteEdgesPerInstance,
                MaxSilhouetteEdgesPerObject,
                MaxVegetationSilhouetteEdgesPerObject);

            var staticEdges = new List<EdgeSegment>(maxStaticEdges);
            var silhouetteCandidates = new List<EdgeSegment>(maxSilhouetteEdges);
            // Variants beyond the shorter of the two arrays are ignored.
            var count = Math.Min(prototypes.Length, drawData.TransformsByVariant.Length);
            for (var variant = 0; variant < count; variant++)
            {
                VegetationMeshGeometry prototype = prototypes[variant];
                float[] transforms = drawData.TransformsByVariant[variant];
                // Each instance is a 16-float matrix: 48 floats give 3 instances, and a trailing
                // partial matrix is ignored.
                var instanceCount = (transforms?.Length ?? 0) / 16;
                if (prototype == null || instanceCount <= 0)
                {
                    continue;
                }

                // Proportional share of the total budget for this variant. With a budget of 5000
                // and 30 of 100 instances, the share is ceil(5000 × 30 / 100) = 1500, capped by
                // what remains.
                var staticRemaining = GetVegetationEdgeBudget(maxStaticEdges, staticEdges.Count, instanceCount, totalInstances);
                var silhouetteRemaining = GetVegetationEdgeBudget(maxSilhouetteEdges, silhouetteCandidates.Count, instanceCount, totalInstances);
                if (staticRemaining <= 0 && silhouetteRemaining <= 0)
                {
                    continue;
                }

                if (prototype.Trunk != null || prototype.Crown != null)
                {
                    var beforeStaticCount = staticEdges.Count;
                    var beforeSilhouetteCount = silhouetteCandidates.Count;
                    // The trunk gets half of the variant's share, at least 1; the crown then gets
                    // what the trunk left. With 1500 remaining and 400 edges added by the trunk,
                    // the crown may add up to 1100.
                    var trunkStaticBudget = Math.Max(1, staticRemaining / 2);
                    var trunkSilhouetteBudget = Math.Max(1, silhouetteRemaining / 2);
                    AppendVegetationInstanceEdges(
                        prototype.Trunk,
                        transforms,
                        instanceCount,
                        drawData,
                        drawPart: 0,
                        staticEdges,
                        silhouetteCandidates,
                        trunkStaticBudget,
                        trunkSilhouetteBudget);

                    var trunkAddedStaticEdges = staticEdges.Count - beforeStaticCount;
                    var trunkAddedSilhouetteEdges = silhouetteCandidates.Count - beforeSilhouetteCount;
                    AppendVegetationInstanceEdges(
                        prototype.Crown,
                        transforms,
                        instanceCount,
                        drawData,
                        drawPart: 1,
                        staticEdges,
                        silhouetteCandidates,
                        Math.Max(0, staticRemaining - trunkAddedStaticEdges),
                        Math.Max(0, silhouetteRemaining - trunkAddedSilhouetteEdges));
                }
                else if (prototype.Combined != null)
                {
                    AppendVegetationInstanceEdges(
                        prototype.Combined,
                        transforms,
                        instanceCount,
                        drawData,
                        drawPart: -1,
                        staticEdges,
                        silhouetteCandidates,
                        staticRemaining,
                        silhouetteRemaining);
                }

                // Further variants cannot add anything once both budgets are full.
                if (staticEdges.Count >= maxStaticEdges && silhouetteCandidates.Count >= maxSilhouetteEdges)
                {
                    break;
                }
            }

            if (staticEdges.Count == 0 && silhouetteCandidates.Count == 0)
            {
                return false;
            }

            // Recording the source lets MarkTreeSeasonsChanged tell whether this entry matches a
            // season.
            entry = new DiagramObjectCache(staticEdges.ToArray(), silhouetteCandidates.ToArray(), canHaveDynamicTransform: true)
            {
                VegetationSource = VegetationDiagramSource.From(drawData)
            };
            return true;
        }

        /// <summary>
        /// Seasonal inputs a vegetation entry was built from; non-vegetation
        /// entries have none. Season and signature compare by value, the
        /// placement array by reference.
        /// </summary>
        private readonly record struct VegetationDiagramSource(
            TreeSeason Season,
            TreeParameters Signature,
            VegetationPlacement[] Placements)
        {
            /// <summary>
            /// Captures the season, signature and placements the entry was built from.
            /// </summary>
            internal static VegetationDiagramSource From(VegetationElement.VegetationInstanceDrawData drawData)
            {
                return new VegetationDiagramSource(drawData.Season, drawData.Signature, drawData.Placements);
            }
        }

        /// <summary>
        /// Clamps placements × per-instance target to [minimumBudget, maximumBudget], computed in
        /// long so the product cannot overflow. For static edges: 100 placements × 32 = 3200 rises
        /// to 5000; 1000 give 32000; 20000 give 640000, capped at 320000.
        /// </summary>
        private static int GetVegetationTotalEdgeBudget(
            int totalInstances,
            int targetEdgesPerInstance,
            int minimumBudget,
            int maximumBudget)
        {
            if (totalInstances <= 0 || targetEdgesPerInstance <= 0)
            {
                return minimumBudget;
            }

            var desiredTotal = (long)totalInstances * targetEdgesPerInstance;
            if (desiredTotal <= minimumBudget)
            {
                return minimumBudget;
            }

            if (desiredTotal >= maximumBudget)
            {
                return maximumBudget;
            }

            return (int)desiredTotal;
        }

        /// <summary>
        /// Share of maxEdges in proportion to instanceCount / totalInstances, at least 1 and never
        /// more than what remains; 0 once the budget is spent.
        /// </summary>
        private static int GetVegetationEdgeBudget(int maxEdges, int currentCount, int instanceCount, int totalInstances)
        {
            var remaining = maxEdges - currentCount;
            if (remaining <= 0 || instanceCount <= 0)
            {
                return 0;
            }

            var partBudget = (int)Math.Ceiling(maxEdges * (double)instanceCount / Math.Max(1, totalInstances));
            return Math.Min(remaining, Math.Max(1, partBudget));
        }

        /// <summary>
        /// drawPart 0 is the trunk, 1 the crown and -1 a combined mesh; the part picks how
        /// ApplyVegetationRuntimeProfile deforms each point.
        /// </summary>
        private static void AppendVegetationInstanceEdges(
            Mesh mesh,
            float[] transforms,
            int instanceCount,
            VegetationElement.VegetationInstanceDrawData drawData,
            int drawPart,
            List<EdgeSegment> staticEdges,
            List<EdgeSegment> silhouetteCandidates,
            int staticBudget,
            int silhouetteBudget)
        {
            if (mesh == null || transforms == null || instanceCount <= 0)
            {
                return;
            }

            // Topology edge extraction and the face-normal pass are expensive
            // and identical for every instance of a prototype: cache the
            // prototype edge sets once instead of redoing them per cache build.
            PrototypeEdgeSets prototypeEdges = _prototypeEdgeSetCache.GetValue(
                mesh,
                static m =>
                {
                    // Runs once per prototype mesh instance; later calls with the same mesh reuse
                    // the stored lists.
                    var sets = new PrototypeEdgeSets();
                    BuildPrototypeEdgeSets(m, sets.StaticEdges, sets.SilhouetteCandidates);
                    return sets;
                });
            // Static edges and silhouette candidates are sampled separately against their own
            // budgets.
            AppendSampledVegetationEdges(prototypeEdges.StaticEdges, transforms, instanceCount, drawData, drawPart, staticBudget, staticEdges);
            AppendSampledVegetationEdges(prototypeEdges.SilhouetteCandidates, transforms, instanceCount, drawData, drawPart, silhouetteBudget, silhouetteCandidates);
        }

        // Keyed weakly on the prototype mesh instance, so entries go away
        // with their mesh.
        private static readonly ConditionalWeakTable<Mesh, PrototypeEdgeSets> _prototypeEdgeSetCache = new();

        /// <summary>
        /// Untrimmed edge sets of one prototype mesh in its local space.
        /// </summary>
        private sealed class PrototypeEdgeSets
        {
            internal readonly List<EdgeSegment> StaticEdges = new();
            internal readonly List<EdgeSegment> SilhouetteCandidates = new();
        }

        /// <summary>
        /// Same classification as TryBuildMeshEntry without trimming. The mesh is used as is, not
        /// duplicated, and its face normals are computed in place.
        /// </summary>
        private static void BuildPrototypeEdgeSets(
            Mesh mesh,
            List<EdgeSegment> staticEdges,
            List<EdgeSegment> silhouetteCandidates)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
            {
                return;
            }

            mesh.FaceNormals.ComputeFaceNormals();
            MeshTopologyEdgeList topologyEdges = mesh.TopologyEdges;
            for (var i = 0; i < topologyEdges.Count; i++)
            {
                Line line = topologyEdges.EdgeLine(i);
                if (line.Length <= MinEdgeLength)
                {
                    continue;
                }

                int[] connectedFaces = topologyEdges.GetConnectedFaces(i);
                if (connectedFaces == null || connectedFaces.Length == 0)
                {
                    continue;
                }

                EdgeSegment edge = BuildEdgeSegment(mesh, line, connectedFaces);
                if (!edge.IsValid)
                {
                    continue;
                }

                // Boundary, non-manifold and crease edges are static; smooth two-face edges are
                // silhouette candidates.
                if (connectedFaces.Length != 2 || ShouldDrawCreaseEdge(edge))
                {
                    staticEdges.Add(edge);
                }
                else
                {
                    silhouetteCandidates.Add(edge);
                }
            }
        }

        /// <summary>
        /// Spreads at most maxEdges prototype edges over a strided subset of instances and
        /// transforms them into world space. For 10 instances and maxEdges 4 the stride is 3, so
        /// instances 0, 3, 6 and 9 each get one edge. For 2 instances, maxEdges 100 and 30
        /// prototype edges, both instances get all 30.
        /// </summary>
        private static void AppendSampledVegetationEdges(
            List<EdgeSegment> prototypeEdges,
            float[] transforms,
            int instanceCount,
            VegetationElement.VegetationInstanceDrawData drawData,
            int drawPart,
            int maxEdges,
            List<EdgeSegment> output)
        {
            if (prototypeEdges == null
                || prototypeEdges.Count == 0
                || transforms == null
                || instanceCount <= 0
                || maxEdges <= 0
                || output == null)
            {
                return;
            }

            var edgesPerInstance = Math.Max(1, Math.Min(instanceCount, maxEdges));
            var stride = Math.Max(1, (int)Math.Ceiling(instanceCount / (double)edgesPerInstance));
            // Plan the per-instance slices sequentially (the strided walk
            // decides the edge count per instance), then transform them in
            // parallel into disjoint slices of the buffer and gather in order.
            var plan = new List<(int Offset, int Start, int Count)>();
            var total = 0;
            for (var i = 0; i < instanceCount && total < maxEdges;)
            {
                // Counts the sampled instances still ahead, including this one, so the remaining
                // budget is split evenly among them.
                var remainingInstances = ((instanceCount - 1 - i) / stride) + 1;
                var count = Math.Min(
                    prototypeEdges.Count,
                    Math.Max(1, (maxEdges - total) / Math.Max(1, remainingInstances)));
                count = Math.Min(count, maxEdges - total);
                if (count <= 0)
                {
                    break;
                }

                // The plan stores each instance's float offset in the transform array, its start
                // in the output buffer and its edge count.
                plan.Add((i * 16, total, count));
                total += count;
                i += stride;
            }

            if (total == 0)
            {
                return;
            }

            var buffer = new EdgeSegment[total];
            // Every plan item writes only its own slice of the buffer, so the parallel loop needs
            // no locking and the output order stays that of the plan.
            Parallel.For(0, plan.Count, p =>
            {
                (int offset, int start, int count) = plan[p];
                for (var n = 0; n < count; n++)
                {
                    // Picks evenly spaced, centred prototype edges: 3 of 30 edges gives indices 5,
                    // 15 and 25.
                    var edgeIndex = Math.Min(
                        prototypeEdges.Count - 1,
                        (int)Math.Floor((n + 0.5) * prototypeEdges.Count / count));
                    buffer[start + n] = TransformVegetationEdge(
                        prototypeEdges[edgeIndex],
                        transforms,
                        offset,
                        drawData,
                        drawPart);
                }
            });

            // Edges whose transformed normals could not be unitized are invalid and dropped, so
            // output may grow by fewer than total.
            for (var i = 0; i < buffer.Length; i++)
            {
                if (buffer[i].IsValid)
                {
                    output.Add(buffer[i]);
                }
            }
        }

        /// <summary>
        /// Points get the runtime profile, the instance matrix and the reference offset; normals
        /// get the inverse scale and the matrix's rotation part.
        /// </summary>
        private static EdgeSegment TransformVegetationEdge(
            EdgeSegment edge,
            float[] transform,
            int offset,
            VegetationElement.VegetationInstanceDrawData drawData,
            int drawPart)
        {
            Point3d from = TransformVegetationPoint(edge.From, transform, offset, drawData, drawPart);
            Point3d to = TransformVegetationPoint(edge.To, transform, offset, drawData, drawPart);
            Vector3d normalA = TransformVegetationVector(edge.NormalA, transform, offset, drawData);
            Vector3d normalB = TransformVegetationVector(edge.NormalB, transform, offset, drawData);
            return new EdgeSegment(from, to, normalA, normalB);
        }

        /// <summary>
        /// The 16 floats are read column by column, with indices 12 to 14 as translation, and the
        /// result is offset by drawData.ReferencePoint.
        /// </summary>
        private static Point3d TransformVegetationPoint(
            Point3d point,
            float[] transform,
            int offset,
            VegetationElement.VegetationInstanceDrawData drawData,
            int drawPart)
        {
            point = ApplyVegetationRuntimeProfile(point, drawData, drawPart);
            return new Point3d(
                drawData.ReferencePoint.X + transform[offset + 0] * point.X + transform[offset + 4] * point.Y + transform[offset + 8] * point.Z + transform[offset + 12],
                drawData.ReferencePoint.Y + transform[offset + 1] * point.X + transform[offset + 5] * point.Y + transform[offset + 9] * point.Z + transform[offset + 13],
                drawData.ReferencePoint.Z + transform[offset + 2] * point.X + transform[offset + 6] * point.Y + transform[offset + 10] * point.Z + transform[offset + 14]);
        }

        /// <summary>
        /// Uses only the 3×3 part of the matrix, since directions ignore translation. A vector that
        /// transforms to zero becomes Unset, which invalidates the edge.
        /// </summary>
        private static Vector3d TransformVegetationVector(
            Vector3d vector,
            float[] transform,
            int offset,
            VegetationElement.VegetationInstanceDrawData drawData)
        {
            vector = ApplyVegetationRuntimeNormalScale(vector, drawData);
            var transformed = new Vector3d(
                transform[offset + 0] * vector.X + transform[offset + 4] * vector.Y + transform[offset + 8] * vector.Z,
                transform[offset + 1] * vector.X + transform[offset + 5] * vector.Y + transform[offset + 9] * vector.Z,
                transform[offset + 2] * vector.X + transform[offset + 6] * vector.Y + transform[offset + 10] * vector.Z);
            return transformed.Unitize() ? transformed : Vector3d.Unset;
        }

        /// <summary>
        /// Maps a prototype-local point to the requested tree shape. Scales baked into the
        /// transforms reduce the prototype scales to 1; a combined mesh or disabled profile
        /// deformation gets plain scaling, while trunk and crown are reshaped from the prototype's
        /// height, lift and bulge to the requested ones.
        /// </summary>
        private static Point3d ApplyVegetationRuntimeProfile(
            Point3d localPoint,
            VegetationElement.VegetationInstanceDrawData drawData,
            int drawPart)
        {
            var prototypeScalesBaked = drawData != null && drawData.ScalesBakedIntoTransforms;
            var prototypeScale = prototypeScalesBaked ? 1.0 : SanitizeScale(drawData?.PrototypeScaleXy);
            var prototypeHeightScale = prototypeScalesBaked ? 1.0 : SanitizeScale(drawData?.PrototypeScaleZ);
            if (drawData == null || !drawData.UseProfileDeformation || drawPart < 0)
            {
                return new Point3d(
                    localPoint.X * prototypeScale,
                    localPoint.Y * prototypeScale,
                    localPoint.Z * prototypeHeightScale);
            }

            // Lift stays at most 0.95 so the crown keeps at least 5% of the height, and heights
            // stay at least 1e-6 so later divisions stay finite.
            var prototypeHeight = Math.Max(SanitizeScale(drawData.PrototypeHeight), 1e-6);
            var prototypeLift = Clamp(drawData.PrototypeLift, 0.0, 0.95);
            var prototypeBulge = Clamp(drawData.PrototypeBulge, 0.0, 1.0);
            var requestedHeight = Math.Max(SanitizeScale(drawData.RequestedHeight), 1e-6);
            var requestedLift = Clamp(drawData.RequestedLift, 0.0, 0.95);
            var requestedBulge = Clamp(drawData.RequestedBulge, 0.0, 1.0);
            // Height 10 with lift 0.3 puts the trunk top at 3 and leaves a crown of 7.
            var prototypeTrunkTop = prototypeHeight * prototypeLift;
            var requestedTrunkTop = requestedHeight * requestedLift;
            var prototypeCrownHeight = Math.Max(prototypeHeight - prototypeTrunkTop, 1e-6);
            var requestedCrownHeight = Math.Max(requestedHeight - requestedTrunkTop, 1e-6);
            var radialScale = 1.0;
            var deformedZ = localPoint.Z * prototypeHeightScale;

            // The crown is remapped linearly by its fraction of crown height. Prototype 10 with
            // lift 0.3 and requested 20 with lift 0.25 map trunk top 3 to 5 and crown 7 to 15, so
            // z = 6.5 (fraction 0.5) lands at 12.5.
            if (drawPart == 1)
            {
                var protoT = Clamp((localPoint.Z - prototypeTrunkTop) / prototypeCrownHeight, 0.0, 1.0);
                deformedZ = requestedTrunkTop + protoT * requestedCrownHeight;

                // For these styles the crown map instead passes through an equator height, so the
                // widest part moves with the bulge.
                if (drawData.CrownStyle == 0
                    || drawData.CrownStyle == 3
                    || drawData.CrownStyle == 5)
                {
                    var prototypeEqT = prototypeTrunkTop + prototypeCrownHeight * EqTForStyle(drawData.CrownStyle, prototypeBulge);
                    var requestedEqT = requestedTrunkTop + requestedCrownHeight * EqTForStyle(drawData.CrownStyle, requestedBulge);
                    deformedZ = MapPiecewiseZ(
                        localPoint.Z,
                        prototypeTrunkTop,
                        prototypeEqT,
                        prototypeHeight,
                        requestedTrunkTop,
                        requestedEqT,
                        requestedHeight);
                }

                // Radial scale (1 − t)^(1/eReq − 1/eProto); equal bulges give exponent 0 and leave
                // the radius unchanged.
                if (drawData.CrownStyle == 1)
                {
                    var exponentProto = 1.0 + prototypeBulge * 2.0;
                    var exponentReq = 1.0 + requestedBulge * 2.0;
                    radialScale = Math.Pow(Math.Max(1.0 - protoT, 0.0001), (1.0 / exponentReq) - (1.0 / exponentProto));
                }
                else if (drawData.CrownStyle == 2)
                {
                    // Ratio of the requested to the prototype taper profile at the same crown
                    // fraction.
                    radialScale = SafeDiv(ColumnarTaper(protoT, requestedBulge), ColumnarTaper(protoT, prototypeBulge));
                }
                else if (drawData.CrownStyle == 5)
                {
                    // One constant radial ratio for the whole crown.
                    radialScale = SafeDiv(1.2 - requestedBulge * 0.3, 1.2 - prototypeBulge * 0.3);
                }
            }
            else
            {
                // Trunk points are scaled by the ratio of the two trunk tops and clamped to the
                // requested one.
                var protoTrunkTop = TrunkTop(prototypeHeight, prototypeLift, prototypeBulge, drawData.CrownStyle);
                var reqTrunkTop = TrunkTop(requestedHeight, requestedLift, requestedBulge, drawData.CrownStyle);
                deformedZ = Clamp(SafeDiv(localPoint.Z, protoTrunkTop), 0.0, 1.0) * reqTrunkTop;
            }

            return new Point3d(
                localPoint.X * prototypeScale * radialScale,
                localPoint.Y * prototypeScale * radialScale,
                deformedZ);
        }

        /// <summary>
        /// Normals are divided by the same scales points are multiplied by, which keeps them
        /// perpendicular to surfaces under non-uniform scaling.
        /// </summary>
        private static Vector3d ApplyVegetationRuntimeNormalScale(
            Vector3d localNormal,
            VegetationElement.VegetationInstanceDrawData drawData)
        {
            var prototypeScalesBaked = drawData != null && drawData.ScalesBakedIntoTransforms;
            var prototypeScale = prototypeScalesBaked ? 1.0 : SanitizeScale(drawData?.PrototypeScaleXy);
            var prototypeHeightScale = prototypeScalesBaked ? 1.0 : SanitizeScale(drawData?.PrototypeScaleZ);
            return new Vector3d(
                localNormal.X / prototypeScale,
                localNormal.Y / prototypeScale,
                localNormal.Z / prototypeHeightScale);
        }

        /// <summary>
        /// Height at which trunk points are clamped for a given style. Default is the trunk top
        /// plus 20% of the crown: height 10 and lift 0.3 give 3 + 7 × 0.2 = 4.4.
        /// </summary>
        private static double TrunkTop(double height, double lift, double bulge, int style)
        {
            var trunkTop = height * lift;
            var crownHeight = Math.Max(height - trunkTop, 1e-6);
            var equatorZ = trunkTop + crownHeight * 0.2;

            if (style == 4)
            {
                equatorZ = trunkTop + crownHeight * 0.85;
            }
            else if (style == 3)
            {
                var baseColumnar = 0.15 + (1.0 - bulge) * 0.85;
                var topColumnar = 0.15 + bulge * 0.85;
                var taperCol = crownHeight / Math.Max(baseColumnar + topColumnar, 1e-6);
                equatorZ = trunkTop + taperCol * topColumnar - taperCol * topColumnar * 0.3;
            }

            return Math.Max(equatorZ, 1e-6);
        }

        /// <summary>
        /// Fraction of crown height used as the equator for the piecewise map. Style 3 with bulge
        /// 0.5 gives (0.15 + 0.425) / 1.15 = 0.5, style 5 gives 0.4, and any other style returns
        /// the bulge.
        /// </summary>
        private static double EqTForStyle(int style, double bulge)
        {
            if (style == 3)
            {
                return (0.15 + bulge * 0.85) / 1.15;
            }

            if (style == 5)
            {
                return 0.3 + bulge * 0.2;
            }

            return bulge;
        }

        /// <summary>
        /// Maps base0–eq0–top0 onto base1–eq1–top1 linearly on each side of the equator. With
        /// 3–6.5–10 onto 5–12.5–20, z = 8.25 is halfway up the upper part and maps to 16.25.
        /// </summary>
        private static double MapPiecewiseZ(
            double z,
            double base0,
            double eq0,
            double top0,
            double base1,
            double eq1,
            double top1)
        {
            if (z >= eq0)
            {
                var t = Clamp(SafeDiv(z - eq0, top0 - eq0), 0.0, 1.0);
                return Lerp(eq1, top1, t);
            }

            var lower = Clamp(SafeDiv(z - base0, eq0 - base0), 0.0, 1.0);
            return Lerp(base1, eq1, lower);
        }

        /// <summary>
        /// Parabolic profile equal to 1 at t = bulge and 0.7 at the farther end of 0–1, with a
        /// floor of 0.0001 so it is safe as a divisor. Bulge 0.5 gives 0.7 at t = 0.
        /// </summary>
        private static double ColumnarTaper(double t, double bulge)
        {
            var denominator = Math.Max(Math.Max(bulge, 1.0 - bulge), 1e-6);
            var u = (t - bulge) / denominator;
            return Math.Max(1.0 - 0.3 * u * u, 0.0001);
        }

        /// <summary>
        /// Divides by the denominator's magnitude, at least 1e-6, so a zero denominator yields
        /// numerator × 1e6 instead of infinity.
        /// </summary>
        private static double SafeDiv(double numerator, double denominator)
        {
            return numerator / Math.Max(Math.Abs(denominator), 1e-6);
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double Clamp(double value, double min, double max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Null, non-positive, NaN and infinite scales become 1.
        /// </summary>
        private static double SanitizeScale(double? scale)
        {
            var value = scale ?? 1.0;
            return value <= 0.0 || double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value;
        }

        /// <summary>
        /// Uses the first two connected faces; a one-face edge repeats its single normal for both
        /// sides.
        /// </summary>
        private static EdgeSegment BuildEdgeSegment(Mesh mesh, Line line, int[] connectedFaces)
        {
            Vector3d labelN0 = GetFaceNormal(mesh, connectedFaces[0]);
            Vector3d labelN1 = connectedFaces.Length > 1
                ? GetFaceNormal(mesh, connectedFaces[1])
                : labelN0;
            return new EdgeSegment(line.From, line.To, labelN0, labelN1);
        }

        /// <summary>
        /// A zero normal becomes Unset, which makes the segment invalid so the edge is skipped.
        /// </summary>
        private static Vector3d GetFaceNormal(Mesh mesh, int faceIndex)
        {
            Vector3f faceNormal = mesh.FaceNormals[faceIndex];
            var normal = new Vector3d(faceNormal.X, faceNormal.Y, faceNormal.Z);
            return normal.Unitize() ? normal : Vector3d.Unset;
        }

        private static bool ShouldDrawCreaseEdge(EdgeSegment edge)
        {
            return Dot(edge.NormalA, edge.NormalB) < CreaseDotThreshold;
        }

        /// <summary>
        /// Only plain mesh entries are trimmed here; vegetation budgets are applied while sampling.
        /// </summary>
        private static void TrimExpensiveEdgeSets(List<EdgeSegment> staticEdges, List<EdgeSegment> silhouetteCandidates)
        {
            if (staticEdges.Count > MaxStaticEdgesPerObject)
            {
                KeepEvenlySampled(staticEdges, MaxStaticEdgesPerObject);
            }

            if (silhouetteCandidates.Count > MaxSilhouetteEdgesPerObject)
            {
                KeepEvenlySampled(silhouetteCandidates, MaxSilhouetteEdgesPerObject);
            }
        }

        /// <summary>
        /// Keeps maxCount entries at fractional steps. Trimming 12000 to 5000 steps by 2.4 and
        /// keeps indices 0, 2, 4, 7, 9 and so on.
        /// </summary>
        private static void KeepEvenlySampled(List<EdgeSegment> edges, int maxCount)
        {
            if (edges.Count <= maxCount)
            {
                return;
            }

            EdgeSegment[] source = edges.ToArray();
            edges.Clear();

            var step = source.Length / (double)maxCount;
            for (var i = 0; i < maxCount; i++)
            {
                var index = (int)Math.Floor(i * step);
                edges.Add(source[Math.Min(source.Length - 1, index)]);
            }
        }

        /// <summary>
        /// Raw component product with no normalisation; callers pass unit normals except for view
        /// vectors, where only the sign is used.
        /// </summary>
        private static double Dot(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// 1e-5 resolution for transform entries in silhouette signatures; 0.123456 becomes 12346.
        /// </summary>
        private static long Quantize(double value)
        {
            return (long)Math.Round(value * 100000.0);
        }

        /// <summary>
        /// 1e-3 resolution for camera direction components.
        /// </summary>
        private static long QuantizeDirection(double value)
        {
            return (long)Math.Round(value * 1000.0);
        }

        /// <summary>
        /// 0.01 resolution for camera position components.
        /// </summary>
        private static long QuantizePosition(double value)
        {
            return (long)Math.Round(value * 100.0);
        }

        /// <summary>
        /// Edge endpoints with the normals of its two faces. The midpoint is precomputed because
        /// both the CPU test and the shader evaluate the view vector there.
        /// </summary>
        private readonly struct EdgeSegment
        {
            internal readonly Point3d From;
            internal readonly Point3d To;
            internal readonly Point3d Midpoint;
            internal readonly Vector3d NormalA;
            internal readonly Vector3d NormalB;

            internal Line Line => new(From, To);

            internal EdgeSegment(Point3d from, Point3d to, Vector3d normalA, Vector3d normalB)
            {
                From = from;
                To = to;
                Midpoint = new Point3d((from.X + to.X) * 0.5, (from.Y + to.Y) * 0.5, (from.Z + to.Z) * 0.5);
                NormalA = normalA;
                NormalB = normalB;
            }

            /// <summary>
            /// Any unset point or normal marks the edge unusable, and it is filtered out before
            /// use.
            /// </summary>
            internal bool IsValid => From.IsValid && To.IsValid && Midpoint.IsValid && NormalA.IsValid && NormalB.IsValid;
        }

        /// <summary>
        /// One object's world-space static lines and silhouette candidates. Its own GL buffers are
        /// used only on the per-entry draw path, and silhouette lines are cached per quantized
        /// camera and display transform.
        /// </summary>
        private sealed class DiagramObjectCache
        {
            private readonly EdgeSegment[] _silhouetteCandidates;
            private readonly Line[] _staticLines;
            private readonly DiagramLineBuffers _staticLineBuffers = new();
            private readonly DiagramLineBuffers _silhouetteLineBuffers = new();
            private Line[] _silhouetteLines;
            private int _silhouetteSignature;
            private bool _silhouetteSignatureValid;

            internal Line[] StaticLines => _staticLines;
            internal EdgeSegment[] SilhouetteCandidates => _silhouetteCandidates;
            internal int StaticLineCount => _staticLines.Length;
            internal int SilhouetteCandidateCount => _silhouetteCandidates.Length;
            internal bool CanHaveDynamicTransform { get; }
            /// <summary>
            /// Updated every draw by UpdateDynamicTransforms.
            /// </summary>
            internal Transform DynamicTransform = Transform.Identity;
            /// <summary>
            /// Centre of the bounding box of both edge sets; used for the entry's own uploads and
            /// matching model translation.
            /// </summary>
            internal Point3d DrawOrigin { get; }
            internal VegetationDiagramSource? VegetationSource { get; init; }

            /// <summary>
            /// Null inputs become empty arrays; silhouette lines are built lazily on first request.
            /// </summary>
            internal DiagramObjectCache(EdgeSegment[] staticEdges, EdgeSegment[] silhouetteCandidates, bool canHaveDynamicTransform)
            {
                EdgeSegment[] sourceStaticEdges = staticEdges ?? Array.Empty<EdgeSegment>();
                EdgeSegment[] sourceSilhouetteCandidates = silhouetteCandidates ?? Array.Empty<EdgeSegment>();
                _silhouetteCandidates = sourceSilhouetteCandidates;
                _staticLines = ToLines(sourceStaticEdges);
                _silhouetteLines = Array.Empty<Line>();
                DrawOrigin = CalculateDrawOrigin(sourceStaticEdges, sourceSilhouetteCandidates);
                CanHaveDynamicTransform = canHaveDynamicTransform;
            }

            internal void CleanupGl()
            {
                _staticLineBuffers.Cleanup();
                _silhouetteLineBuffers.Cleanup();
            }

            /// <summary>
            /// Vertices are uploaded relative to DrawOrigin, so the caller must have pushed the
            /// matching translation, as DrawDynamicEntryOpenGl does.
            /// </summary>
            internal void DrawOpenGl(RhinoViewport viewport)
            {
                if (_staticLines.Length > 0)
                {
                    _staticLineBuffers.Draw(_staticLines, GlStaticDraw, DrawOrigin);
                }

                Line[] silhouetteLines = GetSilhouetteLines(viewport);
                if (silhouetteLines.Length > 0)
                {
                    _silhouetteLineBuffers.Draw(silhouetteLines, GlDynamicDraw, DrawOrigin);
                }
            }

            /// <summary>
            /// Rebuilds only when the quantized camera or transform signature changes; with no
            /// candidates it returns an empty array without hashing.
            /// </summary>
            internal Line[] GetSilhouetteLines(RhinoViewport viewport)
            {
                if (_silhouetteCandidates.Length == 0)
                {
                    return Array.Empty<Line>();
                }

                var signature = GetSilhouetteSignature(viewport, DynamicTransform);
                if (_silhouetteSignatureValid && signature == _silhouetteSignature)
                {
                    return _silhouetteLines;
                }

                _silhouetteLines = BuildSilhouetteLines(viewport, DynamicTransform);
                _silhouetteSignature = signature;
                _silhouetteSignatureValid = true;
                return _silhouetteLines;
            }

            /// <summary>
            /// Capacity is capped at 4096 so very large candidate sets do not preallocate the full
            /// length.
            /// </summary>
            private Line[] BuildSilhouetteLines(RhinoViewport viewport, Transform transform)
            {
                var isParallel = viewport.IsParallelProjection;
                Vector3d parallelViewVector = viewport.CameraZ;
                parallelViewVector.Unitize();
                var lines = new List<Line>(Math.Min(_silhouetteCandidates.Length, 4096));

                foreach (EdgeSegment edge in _silhouetteCandidates)
                {
                    if (IsSilhouette(edge, viewport, transform, isParallel, parallelViewVector))
                    {
                        lines.Add(edge.Line);
                    }
                }

                return lines.ToArray();
            }

            private static Line[] ToLines(EdgeSegment[] edges)
            {
                if (edges == null || edges.Length == 0)
                {
                    return Array.Empty<Line>();
                }

                var lines = new Line[edges.Length];
                for (var i = 0; i < edges.Length; i++)
                {
                    lines[i] = edges[i].Line;
                }

                return lines;
            }

            private static Point3d CalculateDrawOrigin(EdgeSegment[] staticEdges, EdgeSegment[] silhouetteCandidates)
            {
                BoundingBox bbox = BoundingBox.Empty;
                if (staticEdges != null)
                {
                    foreach (EdgeSegment edge in staticEdges)
                    {
                        bbox.Union(edge.From);
                        bbox.Union(edge.To);
                    }
                }

                if (silhouetteCandidates != null)
                {
                    foreach (EdgeSegment edge in silhouetteCandidates)
                    {
                        bbox.Union(edge.From);
                        bbox.Union(edge.To);
                    }
                }

                return bbox.IsValid ? bbox.Center : Point3d.Origin;
            }

            /// <summary>
            /// An edge is a silhouette when one adjacent face points toward the viewer and the
            /// other away. With n0 = (0,0,1), n1 = (1,0,0) and view vector (−1,0,1) the dots are 1
            /// and −1, so it is; a product of exactly 0 is not.
            /// </summary>
            private static bool IsSilhouette(EdgeSegment edge, RhinoViewport viewport, Transform transform, bool isParallel, Vector3d parallelViewVector)
            {
                Point3d midpoint = edge.Midpoint;
                Vector3d n0 = edge.NormalA;
                Vector3d n1 = edge.NormalB;

                // The test happens in world space, so the midpoint and normals take the display
                // transform and the normals are re-unitized.
                if (transform.IsValid && transform != Transform.Identity)
                {
                    midpoint.Transform(transform);
                    n0.Transform(transform);
                    n1.Transform(transform);
                    n0.Unitize();
                    n1.Unitize();
                }

                // Perspective views look from the edge to the camera; parallel views use one
                // shared direction.
                Vector3d viewVector = isParallel ? parallelViewVector : viewport.CameraLocation - midpoint;
                var d0 = Dot(n0, viewVector);
                var d1 = Dot(n1, viewVector);
                return d0 * d1 < 0.0;
            }

            /// <summary>
            /// Position is hashed only in perspective, since parallel silhouettes do not depend on
            /// it.
            /// </summary>
            private static int GetSilhouetteSignature(RhinoViewport viewport, Transform transform)
            {
                var hash = new HashCode();
                Point3d camera = viewport.CameraLocation;
                Vector3d cameraZ = viewport.CameraZ;
                var isParallel = viewport.IsParallelProjection;
                hash.Add(isParallel);
                hash.Add(QuantizeDirection(cameraZ.X));
                hash.Add(QuantizeDirection(cameraZ.Y));
                hash.Add(QuantizeDirection(cameraZ.Z));
                if (!isParallel)
                {
                    hash.Add(QuantizePosition(camera.X));
                    hash.Add(QuantizePosition(camera.Y));
                    hash.Add(QuantizePosition(camera.Z));
                }

                for (var r = 0; r < 4; r++)
                {
                    for (var c = 0; c < 4; c++)
                    {
                        hash.Add(Quantize(transform[r, c]));
                    }
                }

                return hash.ToHashCode();
            }
        }

        /// <summary>
        /// One VAO and VBO with positions only, drawn through the fixed-function vertex pointer.
        /// Uploads happen only when the array reference or origin differs from the last one.
        /// </summary>
        private sealed class DiagramLineBuffers
        {
            private uint _vaoId;
            private uint _vboId;
            private int _vertexCount;
            private Line[] _uploadedLines;
            private Point3d _uploadedOrigin = Point3d.Unset;

            internal bool Draw(Line[] lines, uint usage, Point3d origin)
            {
                if (lines == null || lines.Length == 0)
                {
                    return false;
                }

                var uploaded = false;
                if (lines != _uploadedLines || !PointsAreClose(origin, _uploadedOrigin))
                {
                    Upload(lines, usage, origin);
                    uploaded = true;
                }

                // After a failed upload the ids are zero, so nothing is drawn.
                if (_vaoId == 0 || _vertexCount == 0)
                {
                    return uploaded;
                }

                GLWrapper.glBindVertexArray(_vaoId);
                GLWrapper.glDrawArrays(GlLines, 0, _vertexCount);
                GLWrapper.glBindVertexArray(0);
                return uploaded;
            }

            /// <summary>
            /// Queues ids for deletion rather than deleting them. Clearing the uploaded array and
            /// origin forces the next Draw to upload again.
            /// </summary>
            internal void Cleanup()
            {
                if (_vaoId != 0)
                {
                    GLResourceManager.VaosToDelete.Enqueue(_vaoId);
                    _vaoId = 0;
                }

                if (_vboId != 0)
                {
                    GLResourceManager.BuffersToDelete.Enqueue(_vboId);
                    _vboId = 0;
                }

                _vertexCount = 0;
                _uploadedLines = null;
                _uploadedOrigin = Point3d.Unset;
            }

            /// <summary>
            /// On any exception the bindings are reset and the buffers released; the next Draw
            /// retries, since no upload is recorded.
            /// </summary>
            private void Upload(Line[] lines, uint usage, Point3d origin)
            {
                float[] vertices = ToVertexArray(lines, origin);
                if (vertices.Length == 0)
                {
                    _vertexCount = 0;
                    _uploadedLines = lines;
                    _uploadedOrigin = origin;
                    return;
                }

                try
                {
                    if (_vboId == 0)
                    {
                        GLWrapper.glGenBuffers(1, out uint[] vboIds);
                        _vboId = vboIds[0];
                    }

                    if (_vaoId == 0)
                    {
                        GLWrapper.glGenVertexArrays(1, out uint[] vaoIds);
                        _vaoId = vaoIds[0];
                    }

                    GLWrapper.glBindVertexArray(_vaoId);
                    GLWrapper.glEnableClientState(GlVertexArray);
                    GLWrapper.glBindBuffer(GlArrayBuffer, _vboId);
                    unsafe
                    {
                        fixed (float* ptr = vertices)
                        {
                            GLWrapper.glBufferData(GlArrayBuffer, vertices.Length * sizeof(float), (IntPtr)ptr, usage);
                        }
                    }

                    // Three tightly packed floats per vertex, starting at offset 0 of the bound
                    // buffer.
                    GLWrapper.glVertexPointer(3, GlFloat, 0, IntPtr.Zero);
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindBuffer(GlArrayBuffer, 0);

                    // Two vertices per line, paired by GL_LINES.
                    _vertexCount = lines.Length * 2;
                    _uploadedLines = lines;
                    _uploadedOrigin = origin;
                }
                catch (Exception)
                {
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindBuffer(GlArrayBuffer, 0);
                    Cleanup();
                }
            }

            /// <summary>
            /// Six floats per line. The origin is subtracted in double before the float cast, which
            /// keeps precision for coordinates far from the world origin.
            /// </summary>
            private static float[] ToVertexArray(Line[] lines, Point3d origin)
            {
                if (lines == null || lines.Length == 0)
                {
                    return Array.Empty<float>();
                }

                var vertices = new float[lines.Length * 6];
                for (var i = 0; i < lines.Length; i++)
                {
                    var offset = i * 6;
                    Line line = lines[i];
                    vertices[offset + 0] = (float)(line.FromX - origin.X);
                    vertices[offset + 1] = (float)(line.FromY - origin.Y);
                    vertices[offset + 2] = (float)(line.FromZ - origin.Z);
                    vertices[offset + 3] = (float)(line.ToX - origin.X);
                    vertices[offset + 4] = (float)(line.ToY - origin.Y);
                    vertices[offset + 5] = (float)(line.ToZ - origin.Z);
                }

                return vertices;
            }
        }

        /// <summary>
        /// Silhouette test on the GPU. Each vertex carries its edge's midpoint and both normals, so
        /// both endpoints reach the same verdict; rejected edges are moved to (2,2,2,1), outside
        /// the clip volume, and clipped away whole.
        /// </summary>
        private sealed class DiagramSilhouetteCandidateBuffers
        {
            private const int FloatsPerVertex = 12; // position(3), midpoint(3), normalA(3), normalB(3)
            private const int BytesPerFloat = sizeof(float);
            private const int StrideBytes = FloatsPerVertex * BytesPerFloat;

            /// <summary>
            /// Shader state is shared by every instance and compiled at most once per process; a
            /// failed attempt is not retried.
            /// </summary>
            private static bool _shaderAttempted;
            private static uint _programId;
            private static int _aPosition;
            private static int _aMidpoint;
            private static int _aNormalA;
            private static int _aNormalB;
            private static int _uCameraLocation;
            private static int _uCameraZ;
            private static int _uIsParallel;
            private static int _uColor;

            private uint _vaoId;
            private uint _vboId;
            private int _vertexCount;
            private EdgeSegment[] _uploadedEdges;
            private Point3d _uploadedOrigin = Point3d.Unset;

            /// <summary>
            /// GLSL 1.20 with built-in matrices. gl_ClipVertex is set so user clip planes also
            /// apply to these lines.
            /// </summary>
            private const string VertexShader = @"
#version 120

attribute vec3 aPosition;
attribute vec3 aMidpoint;
attribute vec3 aNormalA;
attribute vec3 aNormalB;

uniform vec3 uCameraLocation;
uniform vec3 uCameraZ;
uniform int uIsParallel;

void main()
{
    vec3 viewVector = (uIsParallel == 1) ? uCameraZ : (uCameraLocation - aMidpoint);
    float facingA = dot(aNormalA, viewVector);
    float facingB = dot(aNormalB, viewVector);
    vec4 worldPosition = vec4(aPosition, 1.0);
    gl_ClipVertex = gl_ModelViewMatrix * worldPosition;
    if (facingA * facingB < 0.0)
    {
        gl_Position = gl_ModelViewProjectionMatrix * worldPosition;
    }
    else
    {
        gl_Position = vec4(2.0, 2.0, 2.0, 1.0);
    }
}";

            /// <summary>
            /// Flat color from the uColor uniform.
            /// </summary>
            private const string FragmentShader = @"
#version 120

uniform vec4 uColor;

void main()
{
    gl_FragColor = uColor;
}";

            /// <summary>
            /// Returns false only when the shader is unavailable or the upload fails, which sends
            /// the caller to the CPU fallback. Empty input counts as success.
            /// </summary>
            internal bool Draw(
                EdgeSegment[] edges,
                RhinoViewport viewport,
                Color color,
                Point3d origin,
                Transform modelTransform,
                out bool uploaded)
            {
                uploaded = false;
                if (edges == null || edges.Length == 0)
                {
                    return true;
                }

                if (!EnsureShader())
                {
                    return false;
                }

                if (edges != _uploadedEdges || !PointsAreClose(origin, _uploadedOrigin))
                {
                    uploaded = Upload(edges, origin);
                    if (!uploaded)
                    {
                        return false;
                    }
                }

                if (_vaoId == 0 || _vertexCount == 0)
                {
                    return true;
                }

                // Vertices are origin-relative, so the camera is moved into the same space: origin
                // (1000,0,0) and camera (1000,−50,20) give (0,−50,20).
                GetLocalView(viewport, modelTransform, out Point3d camera, out Vector3d cameraZ);
                try
                {
                    // Program and VAO are unbound in the finally block so later fixed-function
                    // drawing is unaffected.
                    GLWrapper.glUseProgram(_programId);
                    GLWrapper.glUniform3f(_uCameraLocation, (float)camera.X, (float)camera.Y, (float)camera.Z);
                    GLWrapper.glUniform3f(_uCameraZ, (float)cameraZ.X, (float)cameraZ.Y, (float)cameraZ.Z);
                    GLWrapper.glUniform1i(_uIsParallel, viewport.IsParallelProjection ? 1 : 0);
                    GLWrapper.glUniform4f(_uColor, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
                    GLWrapper.glBindVertexArray(_vaoId);
                    GLWrapper.glDrawArrays(GlLines, 0, _vertexCount);
                    return true;
                }
                finally
                {
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glUseProgram(0);
                }
            }

            internal void Cleanup()
            {
                if (_vaoId != 0)
                {
                    GLResourceManager.VaosToDelete.Enqueue(_vaoId);
                    _vaoId = 0;
                }

                if (_vboId != 0)
                {
                    GLResourceManager.BuffersToDelete.Enqueue(_vboId);
                    _vboId = 0;
                }

                _vertexCount = 0;
                _uploadedEdges = null;
                _uploadedOrigin = Point3d.Unset;
            }

            /// <summary>
            /// Compiles once and caches attribute and uniform locations. A missing attribute
            /// deletes the program, and since the attempt is recorded every later call returns
            /// false. Uniform locations are not checked; GL ignores uniform updates to location −1.
            /// </summary>
            private static bool EnsureShader()
            {
                if (_programId != 0)
                {
                    return true;
                }

                if (_shaderAttempted)
                {
                    return false;
                }

                _shaderAttempted = true;
                ShaderProgram program = OpenGLPipeline.CompileProgram(VertexShader, FragmentShader);
                if (program == null || program.Id == 0)
                {
                    return false;
                }

                _programId = program.Id;
                _aPosition = GLWrapper.glGetAttribLocation(_programId, "aPosition");
                _aMidpoint = GLWrapper.glGetAttribLocation(_programId, "aMidpoint");
                _aNormalA = GLWrapper.glGetAttribLocation(_programId, "aNormalA");
                _aNormalB = GLWrapper.glGetAttribLocation(_programId, "aNormalB");
                _uCameraLocation = GLWrapper.glGetUniformLocation(_programId, "uCameraLocation");
                _uCameraZ = GLWrapper.glGetUniformLocation(_programId, "uCameraZ");
                _uIsParallel = GLWrapper.glGetUniformLocation(_programId, "uIsParallel");
                _uColor = GLWrapper.glGetUniformLocation(_programId, "uColor");

                if (_aPosition < 0 || _aMidpoint < 0 || _aNormalA < 0 || _aNormalB < 0)
                {
                    GLWrapper.glDeleteProgram(_programId);
                    _programId = 0;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Uploads 48-byte interleaved vertices and binds the four attributes at byte offsets
            /// 0, 12, 24 and 36. The fixed-function vertex array is disabled for this VAO because
            /// only generic attributes are used.
            /// </summary>
            private bool Upload(EdgeSegment[] edges, Point3d origin)
            {
                float[] vertices = ToVertexArray(edges, origin);
                if (vertices.Length == 0)
                {
                    _vertexCount = 0;
                    _uploadedEdges = edges;
                    _uploadedOrigin = origin;
                    return true;
                }

                try
                {
                    if (_vboId == 0)
                    {
                        GLWrapper.glGenBuffers(1, out uint[] vboIds);
                        _vboId = vboIds[0];
                    }

                    if (_vaoId == 0)
                    {
                        GLWrapper.glGenVertexArrays(1, out uint[] vaoIds);
                        _vaoId = vaoIds[0];
                    }

                    GLWrapper.glBindVertexArray(_vaoId);
                    GLWrapper.glDisableClientState(GlVertexArray);
                    GLWrapper.glBindBuffer(GlArrayBuffer, _vboId);
                    unsafe
                    {
                        fixed (float* ptr = vertices)
                        {
                            GLWrapper.glBufferData(GlArrayBuffer, vertices.Length * sizeof(float), (IntPtr)ptr, GlStaticDraw);
                        }
                    }

                    EnableAttribute(_aPosition, 3, 0);
                    EnableAttribute(_aMidpoint, 3, 3 * BytesPerFloat);
                    EnableAttribute(_aNormalA, 3, 6 * BytesPerFloat);
                    EnableAttribute(_aNormalB, 3, 9 * BytesPerFloat);
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindBuffer(GlArrayBuffer, 0);

                    _vertexCount = edges.Length * 2;
                    _uploadedEdges = edges;
                    _uploadedOrigin = origin;
                    return true;
                }
                catch (Exception)
                {
                    GLWrapper.glBindVertexArray(0);
                    GLWrapper.glBindBuffer(GlArrayBuffer, 0);
                    Cleanup();
                    return false;
                }
            }

            /// <summary>
            /// The 0 argument passes floats unnormalised; stride is the interleaved vertex size.
            /// </summary>
            private static void EnableAttribute(int location, int size, int offsetBytes)
            {
                var attribute = (uint)location;
                GLWrapper.glEnableVertexAttribArray(attribute);
                GLWrapper.glVertexAttribPointer(attribute, size, GlFloat, 0, StrideBytes, new IntPtr(offsetBytes));
            }

            /// <summary>
            /// Moves the camera into model space through the inverse model transform. A pure
            /// translation leaves the direction unchanged, and it is unitized either way.
            /// </summary>
            private static void GetLocalView(RhinoViewport viewport, Transform modelTransform, out Point3d camera, out Vector3d cameraZ)
            {
                camera = viewport.CameraLocation;
                cameraZ = viewport.CameraZ;
                if (modelTransform.IsValid
                    && modelTransform != Transform.Identity
                    && modelTransform.TryGetInverse(out Transform inverse))
                {
                    camera.Transform(inverse);
                    cameraZ.Transform(inverse);
                }

                cameraZ.Unitize();
            }

            /// <summary>
            /// 24 floats per edge, 12 per endpoint: 1000 edges make 24000 floats, 96000 bytes.
            /// </summary>
            private static float[] ToVertexArray(EdgeSegment[] edges, Point3d origin)
            {
                if (edges == null || edges.Length == 0)
                {
                    return Array.Empty<float>();
                }

                var vertices = new float[edges.Length * 2 * FloatsPerVertex];
                var offset = 0;
                foreach (EdgeSegment edge in edges)
                {
                    WriteVertex(vertices, ref offset, edge.From, edge, origin);
                    WriteVertex(vertices, ref offset, edge.To, edge, origin);
                }

                return vertices;
            }

            /// <summary>
            /// Position and midpoint are made origin-relative; normals are written unchanged
            /// because translation does not affect directions.
            /// </summary>
            private static void WriteVertex(float[] vertices, ref int offset, Point3d position, EdgeSegment edge, Point3d origin)
            {
                vertices[offset++] = (float)(position.X - origin.X);
                vertices[offset++] = (float)(position.Y - origin.Y);
                vertices[offset++] = (float)(position.Z - origin.Z);
                vertices[offset++] = (float)(edge.Midpoint.X - origin.X);
                vertices[offset++] = (float)(edge.Midpoint.Y - origin.Y);
                vertices[offset++] = (float)(edge.Midpoint.Z - origin.Z);
                vertices[offset++] = (float)edge.NormalA.X;
                vertices[offset++] = (float)edge.NormalA.Y;
                vertices[offset++] = (float)edge.NormalA.Z;
                vertices[offset++] = (float)edge.NormalB.X;
                vertices[offset++] = (float)edge.NormalB.Y;
                vertices[offset++] = (float)edge.NormalB.Z;
            }
        }
    }
}
