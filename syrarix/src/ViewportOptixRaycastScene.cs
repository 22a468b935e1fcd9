/*
 * Builds a ray-cast scene from the render meshes of document objects and answers pick and
 * vertical-extent queries through an OptixManager. The constructor collects visible objects of the
 * chosen types and makes a triangle-only mesh copy for each usable one. Each copy gets a starting
 * offset in a global face numbering, and all copies are packed into one vertex/index buffer
 * attached as a single native mesh. A hit returns a global face id, which is mapped back to its
 * object through those face ranges. The entry order and face counts must therefore match the
 * packed buffer. If building fails or finds nothing, ray queries return false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.Core.Geometry;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Utils;

namespace syrarix;

/// <summary>
/// Result of a scene pick: the world point, the owning document object, the global face index in
/// the packed mesh, and the hit parameter along a unit-length ray.
/// </summary>
internal readonly struct ViewportOptixRaycastHit
{
    public ViewportOptixRaycastHit(Point3d point, Guid objectId, uint faceId, float distance)
    {
        Point = point;
        ObjectId = objectId;
        FaceId = faceId;
        Distance = distance;
    }

    public Point3d Point { get; }

    public Guid ObjectId { get; }

    public uint FaceId { get; }

    public float Distance { get; }
}

internal sealed class ViewportOptixRaycastScene : IDisposable
{
    /// <summary>
    /// Placement scenes admit only surface, polysurface, mesh, SubD, extrusion and block-instance
    /// geometry. Renderable scenes set every bit of the filter so all object types pass.
    /// </summary>
    private static readonly ObjectType PlacementObjectTypes =
        ObjectType.Surface |
        ObjectType.Brep |
        ObjectType.Mesh |
        ObjectType.InstanceReference |
        ObjectType.SubD |
        ObjectType.Extrusion;

    private const ObjectType RenderableObjectTypes = (ObjectType)uint.MaxValue;

    private readonly RhinoDoc _doc;
    private readonly List<SceneMeshEntry> _entries = new();
    private readonly ObjectType _objectTypes;
    private readonly double _tolerance;
    private OptixManager? _optixManager;
    private BoundingBox _sceneBounds = BoundingBox.Empty;
    /// <summary>
    /// uint.MaxValue marks that no mesh is attached; HasNativeScene and Dispose both test for it.
    /// </summary>
    private uint _sceneEngineId = uint.MaxValue;
    private readonly bool _excludeVegetation;

    internal static ViewportOptixRaycastScene CreatePlacementScene(RhinoDoc doc) =>
        new(doc, PlacementObjectTypes);

    internal static ViewportOptixRaycastScene CreateRenderableScene(RhinoDoc doc, bool excludeVegetation = false) =>
        new(doc, RenderableObjectTypes, excludeVegetation);

    private ViewportOptixRaycastScene(RhinoDoc doc, ObjectType objectTypes, bool excludeVegetation = false)
    {
        _doc = doc;
        _objectTypes = objectTypes;
        _excludeVegetation = excludeVegetation;
        // Used to reject meshes whose bounding box collapses to a line or a point; flat planar
        // meshes are still kept.
        _tolerance = doc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
        // The cache must be filled first, because packing the native buffer reads _entries.
        BuildSceneCache();
        TryBuildOptixBvh();
    }

    internal BoundingBox SceneBounds => _sceneBounds;

    private bool HasNativeScene => _optixManager != null && _sceneEngineId != uint.MaxValue;

    /// <summary>
    /// Detaches the mesh before disposing its manager, then resets both fields, so a second call
    /// finds nothing to release.
    /// </summary>
    public void Dispose()
    {
        if (_optixManager != null && _sceneEngineId != uint.MaxValue)
            _optixManager.DetachMesh(_sceneEngineId);

        _optixManager?.Dispose();
        _optixManager = null;
        _sceneEngineId = uint.MaxValue;
    }

    internal bool TryHitScene(RhinoViewport viewport, System.Drawing.Point viewportPoint, out ViewportOptixRaycastHit hit)
    {
        hit = default;
        if (viewport == null)
            return false;

        Line pickLine = viewport.ClientToWorld(viewportPoint);
        return TryHitScene(pickLine, out hit);
    }

    internal bool TryHitScene(Line pickLine, out ViewportOptixRaycastHit hit) =>
        TryHitScene(pickLine, null, out hit);

    internal bool TryHitScene(
        Line pickLine,
        System.Collections.Generic.IReadOnlyList<DisplayClipPlaneEquation>? clipPlanes,
        out ViewportOptixRaycastHit hit)
    {
        return TryIntersectOptixScene(pickLine, clipPlanes, out hit);
    }

    /// <summary>
    /// Returns Point3d.Origin whenever TryResolvePoint fails; sceneHit tells whether the scene
    /// itself was hit.
    /// </summary>
    internal Point3d ResolvePoint(
        RhinoViewport? viewport,
        System.Drawing.Point? viewportPoint,
        Point3d fallbackPoint,
        out bool sceneHit)
    {
        if (!TryResolvePoint(viewport, viewportPoint, fallbackPoint, out Point3d point, out sceneHit))
            return Point3d.Origin;

        return point;
    }

    /// <summary>
    /// Tries, in order: a scene hit, then the pick ray projected onto world Z=0, then the fallback
    /// flattened to Z=0 when a viewport point was given. Without a viewport point, the raw fallback
    /// is returned. Example: a ray parallel to XY cannot be projected, so a fallback of (3,4,5)
    /// becomes (3,4,0).
    /// </summary>
    internal bool TryResolvePoint(
        RhinoViewport? viewport,
        System.Drawing.Point? viewportPoint,
        Point3d fallbackPoint,
        out Point3d point,
        out bool sceneHit)
    {
        point = Point3d.Unset;
        sceneHit = false;

        if (viewport != null && viewportPoint.HasValue)
        {
            Line pickLine = viewport.ClientToWorld(viewportPoint.Value);

            if (TryHitScene(pickLine, out ViewportOptixRaycastHit hit))
            {
                sceneHit = true;
                point = hit.Point;
                return true;
            }

            if (TryCreatePickRay(pickLine, out Ray3d ray) &&
                TryProjectRayToWorldXY(ray, out Point3d projected))
            {
                point = projected;
                return true;
            }

            if (fallbackPoint.IsValid)
            {
                point = new Point3d(fallbackPoint.X, fallbackPoint.Y, 0.0);
                return true;
            }
        }

        if (fallbackPoint.IsValid)
        {
            point = fallbackPoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the XY extent of the query box is sent, as floats; the box's Z range does not affect
    /// the result.
    /// </summary>
    internal bool TryComputeVerticalRange(BoundingBox queryBox, out Interval verticalRange)
    {
        verticalRange = Interval.Unset;
        if (!queryBox.IsValid || _optixManager == null)
            return false;

        if (!_optixManager.TryComputeVerticalRange(
                (float)queryBox.Min.X,
                (float)queryBox.Min.Y,
                (float)queryBox.Max.X,
                (float)queryBox.Max.Y,
                out float minZ,
                out float maxZ))
            return false;

        verticalRange = new Interval(minZ, maxZ);
        return verticalRange.IsValid;
    }

    private void BuildSceneCache()
    {
        if (_doc == null)
            return;

        // Locked objects still count as targets, while hidden, deleted, reference, grip, light and
        // phantom objects are left out.
        ObjectEnumeratorSettings settings = new()
        {
            ObjectTypeFilter = _objectTypes,
            NormalObjects = true,
            LockedObjects = true,
            IdefObjects = false,
            IncludeGrips = false,
            IncludeLights = false,
            IncludePhantoms = false,
            DeletedObjects = false,
            HiddenObjects = false,
            ReferenceObjects = false,
            VisibleFilter = true
        };

        // The running total becomes each entry's first global face index, in the same order
        // PackSceneMeshArrays writes faces. Example: meshes with 10 and 4 triangles get faces 0–9
        // and 10–13.
        int faceStart = 0;
        foreach (RhinoObject obj in _doc.Objects.GetObjectList(settings))
        {
            if (!TryCreateEntry(obj, faceStart, out SceneMeshEntry entry))
                continue;

            _entries.Add(entry);
            // _sceneBounds starts as Empty and Union grows it to cover every accepted mesh.
            _sceneBounds.Union(entry.Mesh.GetBoundingBox(false));
            faceStart += entry.FaceCount;
        }
    }

    private bool TryCreateEntry(RhinoObject obj, int faceStart, out SceneMeshEntry entry)
    {
        entry = null!;

        if (obj == null || obj is SyrarixSelector || obj.IsPageSpaceObject())
            return false;

        if (_excludeVegetation && obj is syrarix.SceneGeneration.VegetationElement)
            return false;

        Mesh? mesh;
        // The duplicate lets the quad conversion below edit a private copy. Any exception during
        // extraction simply drops this object from the scene.
        try { mesh = obj.ExtractRenderMesh()?.DuplicateMesh(); }
        catch { return false; }
        if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
            return false;

        // The native buffer takes three indices per face, so quads are split and FaceCount is read
        // after the split; a quad counts as two faces.
        mesh.Faces.ConvertQuadsToTriangles();
        if (mesh.Faces.Count == 0)
            return false;

        BoundingBox bbox = mesh.GetBoundingBox(false);
        // IsDegenerate returns the number of flat axes; two or more means a line or point with no
        // pickable area.
        if (!bbox.IsValid || bbox.IsDegenerate(_tolerance) >= 2)
            return false;

        entry = new SceneMeshEntry
        {
            ObjectId = obj.Id,
            Mesh = mesh,
            FaceStart = faceStart,
            FaceCount = mesh.Faces.Count
        };

        return true;
    }

    private void TryBuildOptixBvh()
    {
        if (_entries.Count == 0)
            return;

        // On any failure the manager is disposed and the id reset, leaving an empty scene whose
        // ray queries return false.
        try
        {
            PackSceneMeshArrays(out float[] vertices, out uint[] indices);
            if (vertices.Length == 0 || indices.Length == 0)
                return;

            _optixManager = new OptixManager();
            _sceneEngineId = _optixManager.AttachTriangleMesh(vertices, indices);
            _optixManager.PrepareVerticalRangeQueries();
        }
        catch
        {
            _optixManager?.Dispose();
            _optixManager = null;
            _sceneEngineId = uint.MaxValue;
        }
    }

    /// <summary>
    /// The first pass sizes both arrays and the second fills them. Each face index is shifted by
    /// the vertices written so far. Example: if the first mesh has 8 vertices, the second mesh's
    /// vertex 0 becomes index 8.
    /// </summary>
    private void PackSceneMeshArrays(out float[] vertices, out uint[] indices)
    {
        int viewportVertexCount = 0;
        int viewportFaceCount = 0;

        foreach (SceneMeshEntry entry in _entries)
        {
            viewportVertexCount += entry.Mesh.Vertices.Count;
            viewportFaceCount += entry.Mesh.Faces.Count;
        }

        vertices = new float[viewportVertexCount * 3];
        indices = new uint[viewportFaceCount * 3];

        int vi = 0, ii = 0, baseVertex = 0;
        foreach (SceneMeshEntry entry in _entries)
        {
            Mesh m = entry.Mesh;
            for (int v = 0; v < m.Vertices.Count; v++)
            {
                Point3f p = m.Vertices[v];
                vertices[vi++] = p.X;
                vertices[vi++] = p.Y;
                vertices[vi++] = p.Z;
            }

            for (int f = 0; f < m.Faces.Count; f++)
            {
                MeshFace face = m.Faces[f];
                // Only A, B and C are read, which covers every face because all meshes were
                // triangulated when their entries were created.
                indices[ii++] = (uint)(baseVertex + face.A);
                indices[ii++] = (uint)(baseVertex + face.B);
                indices[ii++] = (uint)(baseVertex + face.C);
            }

            baseVertex += m.Vertices.Count;
        }
    }

    private bool TryIntersectOptixScene(
        Line pickLine,
        System.Collections.Generic.IReadOnlyList<DisplayClipPlaneEquation>? clipPlanes,
        out ViewportOptixRaycastHit hit)
    {
        hit = default;

        if (!HasNativeScene)
            return false;

        if (!TryCreatePickRay(pickLine, out Ray3d ray))
            return false;

        // Clip planes narrow the ray to its visible interval, so geometry cut away by a clipping
        // plane cannot be hit.
        if (!DisplayClipPlaneProvider.TryGetVisibleRayInterval(ray, clipPlanes, out double visibleNear, out double visibleFar))
            return false;

        // Converting to float can round an end outward. Each end is nudged by one float step so
        // the float interval stays inside the double interval, and an interval that vanishes after
        // rounding is rejected.
        float tnear = (float)visibleNear;
        float tfar = (float)visibleFar;
        if (tnear < visibleNear)
            tnear = MathF.BitIncrement(tnear);
        if (tfar > visibleFar)
            tfar = MathF.BitDecrement(tfar);
        if (!float.IsFinite(tnear) || tnear > tfar)
            return false;

        RayHit native = _optixManager!.IntersectSingle(
            ToCoreVectorf(ray.Position),
            ray.Direction.ToCoreVectorf(),
            tnear,
            tfar);
        // A hit on any other native mesh id is not part of this scene and is ignored.
        if (!native.hit || native.meshId != _sceneEngineId)
            return false;

        Guid objectId = ResolveObjectId((int)native.faceId);
        if (objectId == Guid.Empty)
            return false;

        // The hit point is recomputed in double precision from the ray and the returned float
        // parameter.
        Point3d point = ray.PointAt(native.tfar);
        if (!point.IsValid)
            return false;

        hit = new ViewportOptixRaycastHit(point, objectId, native.faceId, native.tfar);
        return true;
    }

    /// <summary>
    /// Entries are stored in ascending FaceStart order, so the first range containing the id is its
    /// owner. Example: with ranges 0–9 and 10–13, face 12 maps to the second object.
    /// </summary>
    private Guid ResolveObjectId(int faceId)
    {
        if (faceId < 0)
            return Guid.Empty;

        foreach (SceneMeshEntry entry in _entries)
        {
            if (faceId < entry.FaceStart)
                continue;

            if (faceId < entry.FaceStart + entry.FaceCount)
                return entry.ObjectId;
        }

        return Guid.Empty;
    }

    /// <summary>
    /// The ray starts at pickLine.To and points back toward pickLine.From. A zero-length line
    /// cannot be unitized and fails.
    /// </summary>
    private static bool TryCreatePickRay(Line pickLine, out Ray3d ray)
    {
        Vector3d pickRayDirection = -pickLine.Direction;
        if (!pickRayDirection.Unitize())
        {
            ray = default;
            return false;
        }

        ray = new Ray3d(pickLine.To, pickRayDirection);
        return true;
    }

    /// <summary>
    /// Solves Position.Z + t·Direction.Z = 0, and t may be negative, so the point can lie behind
    /// the ray origin. Example: origin z=10 and direction z=-0.5 give t=20. Rays nearly parallel to
    /// XY are rejected.
    /// </summary>
    private static bool TryProjectRayToWorldXY(Ray3d ray, out Point3d point)
    {
        point = Point3d.Unset;

        if (Math.Abs(ray.Direction.Z) <= RhinoMath.ZeroTolerance)
            return false;

        double rayParameter = (0.0 - ray.Position.Z) / ray.Direction.Z;
        Point3d onRay = ray.PointAt(rayParameter);
        point = new Point3d(onRay.X, onRay.Y, 0.0);
        return point.IsValid;
    }

    private static syrarix.Core.Geometry.Vector3f ToCoreVectorf(Point3d point) =>
        new((float)point.X, (float)point.Y, (float)point.Z);

    /// <summary>
    /// Holds one object's triangulated mesh copy and its range of global face indices in the packed
    /// buffer.
    /// </summary>
    private sealed class SceneMeshEntry
    {
        public Guid ObjectId { get; init; }
        public Mesh Mesh { get; init; } = null!;
        public int FaceStart { get; init; }
        public int FaceCount { get; init; }
    }
}
