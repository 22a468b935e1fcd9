using System;
using System.Collections.Generic;

namespace syrarix.SceneGeneration;

/// <summary>
/// Capability for syrarix-owned derivative geometry that must react to live source transform
/// changes in the Rhino document. Passive scene elements are useful as snapshots, but
/// moving an original Rhino source object afterward should not silently change them.
///
/// This contract is about source-object reactions (transform updates from
/// <c>RhinoObject.TransformChangedEvent</c>) rather than broader document events.
/// </summary>
internal interface ITrackedSourceSceneElement
{
    /// <summary>
    /// Lists the Rhino objects whose transform events are sent to this element. Events for objects
    /// not in this set are outside this contract.
    /// </summary>
    IReadOnlyCollection<Guid> SourceObjectIds { get; }

    /// <summary>
    /// Receives the source object's transform, not the new geometry. The element updates its own
    /// derived geometry from that transform.
    /// </summary>
    void OnSourceObjectChanged(Guid sourceObjectId, Rhino.RhinoDoc doc, Rhino.Geometry.Transform sourceTransform);
    /// <summary>
    /// A deletion is reported separately from a transform change, so the element chooses how to
    /// react rather than receiving an identity transform.
    /// </summary>
    void OnSourceObjectDeleted(Guid sourceObjectId, Rhino.RhinoDoc doc);
}
