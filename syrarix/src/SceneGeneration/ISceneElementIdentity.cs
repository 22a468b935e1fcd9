using System;

namespace syrarix.SceneGeneration;

/// <summary>
/// Component-view contracts for the Scene Elements architecture.
///
/// Every syrarix Custom Scene element has stable identity, but not every identified thing has
/// the same life as a Custom Scene element. Building/Context/Terrain/etc. are durable scene
/// elements that
/// can persist (.3dm UserData and JSON outside Rhino) and survive rehydration. A Preview Scene
/// element is identified but transient: it has no save/load contract, does not persist with
/// the document, and is never restored on reload — it only exists while its parent live
/// analysis session (or other producer activity) is in flight.
///
/// Splitting these four concerns into narrowly-scoped interfaces avoids forcing live objects
/// to implement persistence methods they can never honor. Each interface is opted into per
/// concrete type based on behavior, not on architectural category. Custom Scene elements
/// typically compose several of them; Preview Scene elements compose only the identity
/// interface and (where useful) the tracked-source interface.
/// </summary>

/// <summary>
/// Required identity slice. Every GeneratedSceneElement, Custom Scene syrarix Rhino object,
/// and Preview Scene element implements this so downstream consumers can reason about
/// identity without depending on the deprecated capability base.
/// </summary>
internal interface ISceneElementIdentity
{
    /// <summary>
    /// Stable across rehydration for durable elements. Preview elements carry one only while their
    /// producer is in flight, so it should not be stored beyond that.
    /// </summary>
    Guid ElementId { get; }
    /// <summary>
    /// Consumers use this string to reason about an element's kind without referring to the
    /// deprecated capability base.
    /// </summary>
    string ElementType { get; }
}
