using System;

namespace syrarix.SceneGeneration;

/// <summary>
/// Capability for Custom Scene geometry that syrarix itself creates or writes into Rhino
/// (Building, Context, Terrain, DensityVoxels, WindSensors, ...). Such an element is a
/// display mirror: the source of truth is
/// <see cref="IPersistentSceneElement.GetPersistentData"/>, and
/// <see cref="SyncPersistentSceneData"/> makes the Rhino document agree with that data —
/// adding the object when it is missing and re-targeting its appearance (layer, color)
/// when it drifted.
///
/// The interface carries no bake metadata: the layer, color and user text a custom object
/// freezes at are part of its live-bind contract and live in the typed per-kind baked data
/// (e.g. <c>BuildingBakedData</c>) rather than behind a shared surface.
///
/// Backfill and a future reception/import path share
/// <see cref="ISceneElementApplicator"/>; the live FileEvent path stays inside each
/// kind's subscriber, which needs live-only anchors (undo transaction endpoints).
/// </summary>
internal interface ICustomRhinoSceneElement : ISceneElementIdentity
{
    /// <summary>The syrarix-owned Rhino object this element mirrors.</summary>
    Guid RhinoObjectId { get; }

    /// <summary>
    /// Makes the Rhino document agree with the element's persistent data: ensures the
    /// mirrored object exists and re-targets its appearance (layer, color, user text) to
    /// the element's frozen bake metadata. Idempotent; a no-op while there is no active
    /// Rhino document.
    /// </summary>
    void SyncPersistentSceneData();
}
