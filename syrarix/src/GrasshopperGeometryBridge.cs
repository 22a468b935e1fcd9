/*
 * Feeds meshes coming from Grasshopper into the analysis managers and keeps a locked registry of
 * the latest mesh for each source id, with a preview-visibility flag. UpdateContext adds the mesh
 * as context to every manager in the collection. UpdateAnalysis adds it as an analysis mesh to the
 * wind, sunlight, daylight, views and earthworks managers. Enabled managers refresh their BVH and
 * rerun analysis at once, while disabled ones only mark the object pending. The Remove methods
 * clear the registry entry before touching the managers. Registry changes mark the id dirty in the
 * diagram conduit, and each public path ends with a fast redraw of the active document when one
 * exists.
 */
using Rhino;
using Rhino.Geometry;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.Utils;

namespace syrarix;

/// <summary>
/// Immutable bundle of a tree location, its parameters and an optional season that overrides the
/// default.
/// </summary>
internal readonly struct GrasshopperTreeInfo
{
    public GrasshopperTreeInfo(Point3d location, TreeParameters parameters, TreeSeason? seasonOverride)
    {
        Location = location;
        Parameters = parameters;
        SeasonOverride = seasonOverride;
    }

    public Point3d Location { get; }
    public TreeParameters Parameters { get; }
    public TreeSeason? SeasonOverride { get; }
}

/// <summary>
/// Same data as GrasshopperTreeInfo, plus a flag for seeding the tree from its position.
/// </summary>
internal readonly struct GrasshopperTreeSpec
{
    public GrasshopperTreeSpec(
        Point3d location,
        TreeParameters parameters,
        bool usePositionSeed,
        TreeSeason? seasonOverride)
    {
        Location = location;
        Parameters = parameters;
        UsePositionSeed = usePositionSeed;
        SeasonOverride = seasonOverride;
    }

    public Point3d Location { get; }
    public TreeParameters Parameters { get; }
    public bool UsePositionSeed { get; }
    public TreeSeason? SeasonOverride { get; }
}

internal static class GrasshopperGeometryBridge
{
    /// <summary>
    /// Guards every read and write of _liveGeometry. Dirty marking happens after the lock is
    /// released, so the conduit is never called while it is held.
    /// </summary>
    private static readonly object _liveGeometryLock = new();
    private static readonly Dictionary<Guid, LiveGeometryEntry> _liveGeometry = new();

    /// <summary>
    /// Hidden entries are left out, so callers see only meshes whose preview is on.
    /// </summary>
    internal static Guid[] GetLiveGeometryIds()
    {
        lock (_liveGeometryLock)
        {
            return _liveGeometry
                .Where(kvp => kvp.Value.PreviewVisible)
                .Select(kvp => kvp.Key)
                .ToArray();
        }
    }

    /// <summary>
    /// A registered but hidden entry is reported as absent, the same as an unknown id.
    /// </summary>
    internal static bool TryGetLiveGeometry(Guid sourceId, out Mesh? worldMesh)
    {
        lock (_liveGeometryLock)
        {
            if (_liveGeometry.TryGetValue(sourceId, out LiveGeometryEntry? entry) &&
                entry.PreviewVisible)
            {
                worldMesh = entry.Mesh;
                return true;
            }
        }

        worldMesh = null;
        return false;
    }

    /// <summary>
    /// Unknown ids are ignored. The conduit is notified only when the flag actually changes.
    /// </summary>
    internal static void SetLiveGeometryPreviewVisibility(Guid sourceId, bool visible)
    {
        bool changed = false;

        lock (_liveGeometryLock)
        {
            if (_liveGeometry.TryGetValue(sourceId, out LiveGeometryEntry? entry) &&
                entry.PreviewVisible != visible)
            {
                entry.PreviewVisible = visible;
                changed = true;
            }
        }

        if (changed)
        {
            SyrarixData.DiagramConduit?.MarkObjectsDirty(new[] { sourceId });
        }
    }

    /// <summary>
    /// Replaces any earlier entry for the id and always marks it dirty.
    /// </summary>
    private static void StoreLiveGeometry(Guid sourceId, Mesh worldMesh, bool previewVisible)
    {
        lock (_liveGeometryLock)
        {
            _liveGeometry[sourceId] = new LiveGeometryEntry
            {
                Mesh = worldMesh,
                PreviewVisible = previewVisible
            };
        }

        SyrarixData.DiagramConduit?.MarkObjectsDirty(new[] { sourceId });
    }

    /// <summary>
    /// Marks the id dirty only if an entry was actually removed.
    /// </summary>
    private static void ForgetLiveGeometry(Guid sourceId)
    {
        bool removed;
        lock (_liveGeometryLock)
        {
            removed = _liveGeometry.Remove(sourceId);
        }

        if (removed)
        {
            SyrarixData.DiagramConduit?.MarkObjectsDirty(new[] { sourceId });
        }
    }

    private sealed class LiveGeometryEntry
    {
        public Mesh Mesh = null!;
        public bool PreviewVisible;
    }

    internal static void UpdateContext(Guid sourceId, Mesh worldMesh, bool previewVisible = true)
    {
        // An empty id, a null mesh or a mesh with no faces is ignored before anything is stored.
        if (sourceId == Guid.Empty || worldMesh == null || worldMesh.Faces.Count == 0)
        {
            return;
        }

        StoreLiveGeometry(sourceId, worldMesh, previewVisible);

        // Managers that already know the id get the new world mesh. The rest get a new BaseMesh
        // built from it.
        foreach (var manager in SyrarixData.AnalysisManagerCollection.Collection)
        {
            if (manager.ContainsKey(sourceId))
            {
                var baseMesh = manager[sourceId];
                baseMesh.SetRuntimeWorldMesh(worldMesh);

                if (manager.Enabled)
                {
                    manager.RefreshAndReplaceInBVH(sourceId, false, true);
                    manager.TriggerAnalysis(new ObjectManagementEventArgs
                    {
                        ChangedObjectIds = new[] { sourceId },
                        BaseMeshChanged = true
                    });
                }
                else
                {
                    // A disabled manager only flags the mesh, so the BVH refresh and analysis are
                    // deferred.
                    baseMesh.HasPendingChanges = true;
                }
            }
            else
            {
                var baseMesh = new BaseMesh(sourceId);
                baseMesh.SetRuntimeWorldMesh(worldMesh);
                manager.Add(baseMesh, true);
            }
        }

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.RedrawFast();
    }

    internal static void RemoveContext(Guid sourceId)
    {
        if (sourceId == Guid.Empty)
        {
            return;
        }

        ForgetLiveGeometry(sourceId);

        // The registry entry is dropped even when the collection is not initialized yet.
        AnalysisManagerCollection? collection = SyrarixData.InitializedAnalysisManagerCollection;
        if (collection == null)
        {
            return;
        }

        foreach (var manager in collection.Collection)
        {
            if (manager.ContainsKey(sourceId))
            {
                manager.Remove(sourceId, true);
            }
        }

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.RedrawFast();
    }

    internal static void UpdateAnalysis(Guid sourceId, Mesh worldMesh)
    {
        if (sourceId == Guid.Empty || worldMesh == null || worldMesh.Faces.Count == 0)
        {
            return;
        }

        // Analysis meshes are always stored as visible, whatever their earlier preview state.
        StoreLiveGeometry(sourceId, worldMesh, previewVisible: true);

        AnalysisManagerCollection collection = SyrarixData.AnalysisManagerCollection;

        // The wind manager registers through its own method; the other four managers share
        // UpdateAnalysisMesh.
        collection.WindManager.RegisterOrUpdateGrasshopperAnalysisMesh(sourceId, worldMesh);
        UpdateAnalysisMesh(collection.SunlightManager, sourceId, worldMesh);
        UpdateAnalysisMesh(collection.DaylightManager, sourceId, worldMesh);
        UpdateAnalysisMesh(collection.ViewsManager, sourceId, worldMesh);
        UpdateAnalysisMesh(collection.EarthworksManager, sourceId, worldMesh);

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.RedrawFast();
    }

    /// <summary>
    /// Updates an existing analysis mesh in place, or else adds a new one built at the manager's
    /// own Spacing.
    /// </summary>
    private static void UpdateAnalysisMesh(AnalysisManager manager, Guid sourceId, Mesh worldMesh)
    {
        if (manager.TryGetAnalysisMesh(sourceId, out AnalysisMesh existing))
        {
            existing.SetRuntimeWorldMesh(worldMesh);

            if (manager.Enabled)
            {
                manager.RefreshAndReplaceInBVH(sourceId, true, true);
                manager.TriggerAnalysis(new ObjectManagementEventArgs
                {
                    ChangedObjectIds = new[] { sourceId },
                    AnalysisMeshChanged = true
                });
            }
            else
            {
                existing.HasPendingChanges = true;
            }
        }
        else
        {
            manager.Add(new AnalysisMesh(sourceId, manager.Spacing, worldMesh), true);
        }
    }

    internal static void RemoveAnalysis(Guid sourceId)
    {
        if (sourceId == Guid.Empty)
        {
            return;
        }

        ForgetLiveGeometry(sourceId);

        AnalysisManagerCollection? collection = SyrarixData.InitializedAnalysisManagerCollection;
        if (collection == null)
        {
            return;
        }

        // The wind manager removes through DeleteAnalysisObject; the others go through
        // RemoveAnalysisMesh, which skips ids the manager lacks.
        collection.WindManager.DeleteAnalysisObject(sourceId);
        RemoveAnalysisMesh(collection.SunlightManager, sourceId);
        RemoveAnalysisMesh(collection.DaylightManager, sourceId);
        RemoveAnalysisMesh(collection.ViewsManager, sourceId);
        RemoveAnalysisMesh(collection.EarthworksManager, sourceId);

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.RedrawFast();
    }

    private static void RemoveAnalysisMesh(AnalysisManager manager, Guid sourceId)
    {
        if (manager.ContainsKey(sourceId))
        {
            manager.Remove(sourceId, true);
        }
    }
}
