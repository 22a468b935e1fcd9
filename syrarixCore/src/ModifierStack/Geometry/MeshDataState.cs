/*
 * Wraps a CoreMesh with a new random DataSignature on every construction, so any new state, clones
 * included, looks like new input to ModifierBase.Process and defeats downstream caches.
 */
using System;
using syrarix.Core.Geometry;

namespace syrarix.Core.ModifierStack.Geometry
{
    /// <summary>
    /// Implementation of <see cref="IStackDataState"/> for 3D meshes.
    /// </summary>
    public class MeshDataState : IStackDataState
    {
        public CoreMesh CoreMesh { get; }
        public Guid DataSignature { get; }

        public MeshDataState(CoreMesh coreMesh)
        {
            CoreMesh = coreMesh ?? throw new ArgumentNullException(nameof(coreMesh));
            DataSignature = Guid.NewGuid();
        }

        public IStackDataState Clone()
        {
            return new MeshDataState(CoreMesh.Duplicate());
        }
    }
}
