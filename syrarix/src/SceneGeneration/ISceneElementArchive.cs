using Rhino.FileIO;

namespace syrarix.SceneGeneration;

/// <summary>
/// Optional binary-archive capability for Custom Scene persistence. Elements that
/// implement this contract read/write their own data; the rest go through the
/// JSON bridge defined by <see cref="ISceneElementJsonBridge"/>.
///
/// Element kinds opt in when binary persistence becomes useful for that type.
/// Encountering an element through either path must reconstruct identical
/// runtime state (modulo the documented "preserve other users' runtime state"
/// rule on reload).
/// </summary>
internal interface ISceneElementArchive
{
    /// <summary>
    /// Write and Read must handle the same fields in the same order, because the binary archive has
    /// no field names to match them up.
    /// </summary>
    void Write(BinaryArchiveWriter archive);
    /// <summary>
    /// The state read here must equal what the JSON bridge would rebuild for the same element,
    /// because an element can come back through either path.
    /// </summary>
    void Read(BinaryArchiveReader archive);
}
