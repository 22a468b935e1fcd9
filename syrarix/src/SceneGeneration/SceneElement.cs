using syrarix.Core.Geometry;
using syrarix.Data;
using Rhino;
using Rhino.FileIO;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Base class for all scene elements that represent geometric objects in the 3D scene.
    /// Provides common functionality for managing tracked Rhino objects and geometry generation.
    /// </summary>
    public abstract class SceneElement : ISceneElementIdentity, ISceneElementArchive, ICoreMeshSceneElement
    {
        /// <summary>
        /// The id is fixed for the element's lifetime, and scene lookups compare against it.
        /// </summary>
        protected SceneElement(Guid elementId)
        {
            ElementId = elementId;
        }

        /// <summary>
        /// Explicit interface mapping, so core callers get the same mesh as GenerateMesh.
        /// </summary>
        syrarix.Core.Geometry.CoreMesh ICoreMeshSceneElement.GenerateCoreMesh() => GenerateMesh();

        public Guid ElementId { get; }

        /// <summary>
        /// Setting this is limited to the assembly; null means no mesh is cached.
        /// </summary>
        public syrarix.Core.Geometry.CoreMesh? CachedCoreMesh { get; internal set; }

        /// <summary>Minor archive version that was read (for gating new fields on load).</summary>
        internal int ArchiveMinorVersion { get; set; }

        /// <summary>
        /// Generates the mesh representation of this scene element.
        /// </summary>
        /// <returns>The generated mesh</returns>
        public abstract CoreMesh GenerateMesh();

        /// <summary>
        /// Checks if this scene element contains the specified tracked Rhino object.
        /// </summary>
        /// <param name="id">The GUID of the tracked object to check</param>
        /// <returns>True if the tracked object is contained within this element, false otherwise</returns>
        public abstract bool ContainsTrackedObject(Guid id);

        public abstract string ElementType { get; }

        /// <summary>Called when a tracked Rhino object belonging to this scene element changes (e.g. moved). Override to react.</summary>
        public abstract void OnTrackedObjectChanged(Guid id);

        /// <summary>Called when a tracked Rhino object belonging to this scene element is deleted. Override to update tracking.</summary>
        public abstract void OnTrackedObjectDeleted(Guid id);

        /// <summary>Called when the base geometry of a primitive changes (e.g. radius/height via gizmo or panel). Override to sync.</summary>
        public abstract void OnBasePrimitiveChanged();

        /// <summary>
        /// Write and Read must stay symmetric. ArchiveMinorVersion lets Read skip fields an older
        /// archive lacks.
        /// </summary>
        public abstract void Write(BinaryArchiveWriter archive);
        public abstract void Read(BinaryArchiveReader archive);

    }
}
