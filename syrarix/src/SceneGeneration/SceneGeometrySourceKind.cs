namespace syrarix.SceneGeneration;

/// <summary>
/// High-level classification of analysis geometry provenance.
/// GeneratedSceneElement means the geometry came from a typed scene-element wrapper.
/// RawRhino means geometry was resolved directly from raw Rhino document objects.
/// </summary>
internal enum SceneGeometrySourceKind
{
    /// <summary>
    /// Default value, meaning no provenance has been recorded yet.
    /// </summary>
    None,
    /// <summary>
    /// Geometry came through a typed scene-element wrapper rather than from raw document objects.
    /// </summary>
    GeneratedSceneElement,
    RawRhino
}
