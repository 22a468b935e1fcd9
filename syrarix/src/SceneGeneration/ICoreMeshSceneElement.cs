using syrarix.Core.Geometry;

namespace syrarix.SceneGeneration;

/// <summary>
/// Capability for scene elements that know how to build an analysis-ready core mesh
/// for solver interop.
/// </summary>
internal interface ICoreMeshSceneElement
{
    /// <summary>
    /// Called for solver interop, so the returned mesh should already be analysis-ready and not
    /// need further Rhino-side cleanup.
    /// </summary>
    CoreMesh GenerateCoreMesh();
}
