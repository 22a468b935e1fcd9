/*
 * Implements a custom mesh object for a generated tree, drawn with trunk and crown in separate
 * colours. Create grows the mesh from TreeParameters, places it on an oriented plane, and stores
 * parameters, plane and trunk face count both in fields and in TreeUserData on the attributes.
 * After a file is read, the fields are refilled lazily from that UserData. The first
 * trunkFaceCount faces form the trunk and the rest the crown, and these split meshes are cached
 * for drawing and bounding boxes and rebuilt on demand. Scaling regenerates the tree from scaled
 * parameters, while rigid transforms move mesh, plane and caches.
 */
using System;
using System.Drawing;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Tree object that survives Save/Close/Open of the Rhino file.
    /// Tree parameters are also kept in UserData on the object attributes.
    /// </summary>
    [System.Runtime.InteropServices.Guid("4B9A3F2E-C15D-4A87-B6E0-7D3F8C912A54")]
    public sealed class TreeElement : CustomMeshObject
    {
        /// <summary>
        /// These fields mirror TreeUserData; a Height above 0 in _params is taken as the sign that
        /// they are filled.
        /// </summary>
        private TreeParameters _params;
        private Plane _plane;
        private int _trunkFaceCount;

        // Runtime-only cache for trunk/crown split (not serialized)
        private Mesh _cachedTrunk;
        private Mesh _cachedCrown;

        public TreeElement()
        {
        }

        public TreeElement(Mesh mesh) : base(mesh)
        {
        }

        /// <summary>
        /// Each accessor refills the fields from UserData first, so it also works on an object read
        /// from a file.
        /// </summary>
        public TreeParameters Parameters
        {
            get
            {
                EnsureFieldsFromUserData();
                return _params;
            }
        }

        public Point3d Origin
        {
            get
            {
                EnsureFieldsFromUserData();
                return _plane.Origin;
            }
        }

        public Plane Orientation
        {
            get
            {
                EnsureFieldsFromUserData();
                return _plane;
            }
        }

        public override string ShortDescription(bool plural)
        {
            return plural ? "syrarix Trees" : "syrarix Tree";
        }

        /// <summary>
        /// Create a tree at the given point in a Rhino document, oriented to world Z.
        /// </summary>
        public static Guid Create(TreeParameters p, Point3d origin, RhinoDoc doc, int layerIndex)
        {
            return Create(p, new Plane(origin, Vector3d.ZAxis), doc, layerIndex);
        }

        /// <summary>
        /// Create a tree with orientation. Mesh is grown in its canonical frame first, then
        /// transferred from world-Z to the supplied plane (so the trunk axis lands on the
        /// plane's Z axis). orientation.Origin is the world position of the tree's base.
        /// </summary>
        public static Guid Create(TreeParameters p, Plane orientation, RhinoDoc doc, int layerIndex)
        {
            // A null document, or a tree with no faces, returns Guid.Empty and adds nothing.
            if (doc == null)
                return Guid.Empty;

            var origin = orientation.Origin;
            // The tree is grown at the world origin around world Z and moved to the plane origin.
            // For a tilted or rotated plane, it is then mapped from a world-Z plane at that origin
            // onto the orientation.
            using var cm = CoreMesh.CreateTree(p, 0, 0, 0, out var trunkFaceCount);
            if (cm == null) return Guid.Empty;

            var mesh = cm.ToRhinoMesh();
            if (mesh == null || mesh.Faces.Count == 0) return Guid.Empty;
            mesh.Normals.ComputeNormals();
            mesh.Translate((Vector3d)origin);
            if (!IsWorldZ(orientation))
            {
                // Transfer from world-Z frame (origin = treeBase) to caller's oriented plane
                var xform = Transform.PlaneToPlane(
                    new Plane(origin, Vector3d.ZAxis),
                    orientation);
                mesh.Transform(xform);
            }

            Mesh trunk = null, crown = null;
            // The split is made only when both parts are non-empty. A trunkFaceCount of 0, or one
            // equal to the face count, leaves both caches null for EnsureSplitMeshes to handle at
            // draw time.
            if (trunkFaceCount > 0 && trunkFaceCount < mesh.Faces.Count)
            {
                trunk = ExtractFaces(mesh, 0, trunkFaceCount);
                crown = ExtractFaces(mesh, trunkFaceCount, mesh.Faces.Count);
            }

            // Fields and UserData get the same values, so the object is right now and also after
            // the document is saved and reopened.
            var tree = new TreeElement(mesh) 
            { 
                _params = p,
                _plane = orientation,
                _trunkFaceCount = trunkFaceCount,
                _cachedTrunk = trunk,
                _cachedCrown = crown
            };
            
            // Also store the parameters in UserData
            tree.Attributes.UserData.Add(new TreeUserData(p, orientation, trunkFaceCount));
            
            tree.Attributes.LayerIndex = layerIndex;
            doc.Objects.AddRhinoObject(tree, mesh);
            return tree.Id;
        }

        private static bool IsWorldZ(Plane plane)
        {
            // World-Z means the Z axis points the same way as world Z and the X axis lies within
            // about 0.00014 degrees of world X, in either direction.
            return plane.ZAxis.IsParallelTo(Vector3d.ZAxis, 1e-06) == 1
                && Math.Abs(plane.XAxis * Vector3d.XAxis) > 0.999999;
        }

        #region Rendering

        /// <summary>
        /// The materials are static and shared by all trees; for wires only their Diffuse colour is
        /// used.
        /// </summary>
        private static readonly DisplayMaterial TrunkMat = new(
            Color.FromArgb(152, 128, 92));

        private static readonly DisplayMaterial CrownMat = new(
            Color.FromArgb(102, 192, 56));

        /// <summary>
        /// The box is the union of the split meshes. If neither exists, the union stays invalid and
        /// the base box of the whole mesh is used.
        /// </summary>
        protected override BoundingBox GetBoundingBox(RhinoViewport viewport)
        {
            EnsureSplitMeshes();
            var bbox = BoundingBox.Empty;
            if (_cachedTrunk != null)
                bbox.Union(_cachedTrunk.GetBoundingBox(false));
            if (_cachedCrown != null)
                bbox.Union(_cachedCrown.GetBoundingBox(false));
            if (!bbox.IsValid)
                bbox = base.GetBoundingBox(viewport);

            return bbox;
        }

        /// <summary>
        /// Wires and shaded surfaces are each drawn only in the passes the pipeline requests. A
        /// selected tree also gets a wire overlay in the selection colour.
        /// </summary>
        protected override void OnDraw(DrawEventArgs e)
        {
            EnsureSplitMeshes();

            if (e.Display.DrawingWires)
            {
                if (_cachedTrunk != null)
                    e.Display.DrawMeshWires(_cachedTrunk, TrunkMat.Diffuse);
                if (_cachedCrown != null)
                    e.Display.DrawMeshWires(_cachedCrown, CrownMat.Diffuse);
            }
            if (e.Display.DrawingSurfaces)
            {
                if (_cachedTrunk != null)
                    e.Display.DrawMeshShaded(_cachedTrunk, TrunkMat);
                if (_cachedCrown != null)
                    e.Display.DrawMeshShaded(_cachedCrown, CrownMat);
            }
            if (this.IsSelected(false) > 0)
            {
                var selColor = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
                if (_cachedTrunk != null)
                    e.Display.DrawMeshWires(_cachedTrunk, selColor);
                if (_cachedCrown != null)
                    e.Display.DrawMeshWires(_cachedCrown, selColor);
            }
        }

        #endregion

        #region Transform

        protected override void OnTransform(Transform transform)
        {
            EnsureFieldsFromUserData();

            // Scale per axis is the length of each column of the 3x3 part. A difference above
            // 0.001 from 1 on any axis counts as scaling; for example, a uniform 2x scale gives sx
            // = sy = sz = 2.
            double sx = new Vector3d(transform.M00, transform.M10, transform.M20).Length;
            double sy = new Vector3d(transform.M01, transform.M11, transform.M21).Length;
            double sz = new Vector3d(transform.M02, transform.M12, transform.M22).Length;
            bool hasScale = Math.Abs(sx - 1.0) > 0.001 || Math.Abs(sy - 1.0) > 0.001 || Math.Abs(sz - 1.0) > 0.001;

            if (hasScale)
            {
                // Crown width follows the larger horizontal factor and height follows the Z
                // factor, so sx = 2, sy = 1.5, sz = 1 doubles CrownWidth and keeps Height. The
                // mesh is then rebuilt on the stored plane, which this branch does not transform.
                _params.CrownWidth *= Math.Max(sx, sy);
                _params.Height *= sz;

                // Regenerate mesh with new params in world space, preserving orientation
                var origin = _plane.Origin;
                using var cm = CoreMesh.CreateTree(_params, 0, 0, 0, out var trunkFaceCount);
                if (cm != null)
                {
                    var mesh = cm.ToRhinoMesh();
                    if (mesh != null && mesh.Faces.Count > 0)
                    {
                        mesh.Normals.ComputeNormals();
                        mesh.Translate((Vector3d)origin);
                        if (!IsWorldZ(_plane))
                        {
                            var xform = Transform.PlaneToPlane(
                                new Plane(origin, Vector3d.ZAxis),
                                _plane);
                            mesh.Transform(xform);
                        }
                        _trunkFaceCount = trunkFaceCount;
                        if (trunkFaceCount > 0 && trunkFaceCount < mesh.Faces.Count)
                        {
                            _cachedTrunk = ExtractFaces(mesh, 0, trunkFaceCount);
                            _cachedCrown = ExtractFaces(mesh, trunkFaceCount, mesh.Faces.Count);
                        }
                        SetMesh(mesh);
                    }
                }

                // Update UserData too
                var ud = this.Attributes?.UserData?.Find(typeof(TreeUserData)) as TreeUserData;
                // UserData is updated after regeneration so that a saved file carries the scaled
                // parameters and the new face count.
                if (ud != null)
                {
                    ud.Params = _params;
                    ud.Orientation = _plane;
                    ud.TrunkFaceCount = _trunkFaceCount;
                }
            }
            else
            {
                // A rigid transform moves the base mesh, the plane and both caches by the same
                // matrix, so nothing is regenerated. UserData gets the new plane for saving.
                base.OnTransform(transform);
                _plane.Transform(transform);
                
                // Update UserData orientation on rigid transform
                var ud = this.Attributes?.UserData?.Find(typeof(TreeUserData)) as TreeUserData;
                if (ud != null)
                {
                    ud.Orientation = _plane;
                }
                
                _cachedTrunk?.Transform(transform);
                _cachedCrown?.Transform(transform);
            }
        }

        #endregion

        #region Duplicate

        protected override void OnDuplicate(RhinoObject source)
        {
            // Cached meshes are duplicated, so transforming one object does not move the other's
            // caches.
            if (source is TreeElement o)
            {
                _params = o._params;
                _plane = o._plane;
                _trunkFaceCount = o._trunkFaceCount;
                _cachedTrunk = o._cachedTrunk?.DuplicateMesh();
                _cachedCrown = o._cachedCrown?.DuplicateMesh();
            }
        }

        #endregion

        #region Helpers

        private void EnsureFieldsFromUserData()
        {
            // A Height above 0 marks the fields as already filled. Otherwise they are copied from
            // TreeUserData when it is attached, and left unchanged when it is not.
            if (_params.Height > 0) return;
            var ud = this.Attributes?.UserData?.Find(typeof(TreeUserData)) as TreeUserData;
            if (ud == null) return;
            _params = ud.Params;
            _plane = ud.Orientation;
            _trunkFaceCount = ud.TrunkFaceCount;
        }

        private void EnsureSplitMeshes()
        {
            // The steps run in order: keep existing caches, else split the current mesh by the
            // stored face count, else regenerate from the parameters.
            if (_cachedTrunk != null && _cachedCrown != null) return;

            // Restore params from UserData if we lost them
            if (_trunkFaceCount <= 0 || _params.Height <= 0)
            {
                var ud = this.Attributes?.UserData?.Find(typeof(TreeUserData)) as TreeUserData;
                if (ud != null)
                {
                    _params = ud.Params;
                    _plane = ud.Orientation;
                    _trunkFaceCount = ud.TrunkFaceCount;
                }
            }

            var m = this.MeshGeometry;
            // A face count equal to the mesh's face count yields an empty crown mesh. A count of
            // 0, or one larger than the mesh, falls through to regeneration.
            if (m != null && m.Faces.Count >= _trunkFaceCount && _trunkFaceCount > 0)
            {
                _cachedTrunk = ExtractFaces(m, 0, _trunkFaceCount);
                _cachedCrown = ExtractFaces(m, _trunkFaceCount, m.Faces.Count);
                return;
            }

            // Without a positive height there is nothing to regenerate, and the caches stay unset.
            if (_params.Height <= 0) return;

            // Regenerate in world frame (origin = treeBase), then transform to
            // the stored orientation — same pattern as Create(TreeParameters, Plane, ...).
            var origin = _plane.Origin;
            using var cm = CoreMesh.CreateTree(_params, 0, 0, 0, out var trunkFaceCount);
            if (cm != null)
            {
                var mesh = cm.ToRhinoMesh();
                if (mesh != null && mesh.Faces.Count > 0)
                {
                    mesh.Normals.ComputeNormals();
                    mesh.Translate((Vector3d)origin);
                    if (!IsWorldZ(_plane))
                    {
                        var xform = Transform.PlaneToPlane(
                            new Plane(origin, Vector3d.ZAxis),
                            _plane);
                        mesh.Transform(xform);
                    }
                    _trunkFaceCount = trunkFaceCount;
                    _cachedTrunk = ExtractFaces(mesh, 0, trunkFaceCount);
                    _cachedCrown = ExtractFaces(mesh, trunkFaceCount, mesh.Faces.Count);
                }
            }
        }

        /// <summary>
        /// Copies faces from startFace up to but not including endFace into a new mesh, adding each
        /// source vertex once on first use. For example, faces (5,6,7) and (7,6,8) become vertices
        /// 0–3 with faces (0,1,2) and (2,1,3). Normals are recomputed for the new mesh.
        /// </summary>
        private static Mesh ExtractFaces(Mesh source, int startFace, int endFace)
        {
            var mesh = new Mesh();
            var remap = new System.Collections.Generic.Dictionary<int, int>();

            for (int i = startFace; i < endFace; i++)
            {
                var f = source.Faces[i];
                bool isQuad = f.IsQuad;
                var indices = isQuad
                    ? new[] { f.A, f.B, f.C, f.D }
                    : new[] { f.A, f.B, f.C };

                var newIndices = new int[indices.Length];
                for (int j = 0; j < indices.Length; j++)
                {
                    if (!remap.TryGetValue(indices[j], out int newIdx))
                    {
                        newIdx = mesh.Vertices.Add(source.Vertices[indices[j]]);
                        remap[indices[j]] = newIdx;
                    }
                    newIndices[j] = newIdx;
                }

                if (isQuad)
                    mesh.Faces.AddFace(newIndices[0], newIndices[1], newIndices[2], newIndices[3]);
                else
                    mesh.Faces.AddFace(newIndices[0], newIndices[1], newIndices[2]);
            }

            mesh.Normals.ComputeNormals();
            return mesh;
        }

        #endregion
    }
}
