/*
 * Immutable value that pairs a mesh with its id, world bounding box, display transform and
 * cylinder-clipping flag.
 */
using Rhino.Geometry;

namespace syrarix;

internal readonly struct WindDisplayMesh
{
    /// <summary>
    /// Uses an identity transform and no cylinder clipping.
    /// </summary>
    public WindDisplayMesh(
        Guid id,
        Mesh mesh,
        BoundingBox worldBoundingBox)
        : this(id, mesh, worldBoundingBox, Transform.Identity)
    {
    }

    public WindDisplayMesh(
        Guid id,
        Mesh mesh,
        BoundingBox worldBoundingBox,
        Transform displayTransform,
        bool clipToCylinder = false)
    {
        Id = id;
        Mesh = mesh;
        WorldBoundingBox = worldBoundingBox;
        // An unset transform becomes identity, so DisplayTransform never holds Transform.Unset;
        // any other value is kept as given.
        DisplayTransform = displayTransform == Transform.Unset ? Transform.Identity : displayTransform;
        ClipToCylinder = clipToCylinder;
    }

    public Guid Id {
        get;
    }

    public Mesh Mesh {
        get;
    }

    public BoundingBox WorldBoundingBox {
        get;
    }

    public Transform DisplayTransform {
        get;
    }

    public bool ClipToCylinder {
        get;
    }
}
