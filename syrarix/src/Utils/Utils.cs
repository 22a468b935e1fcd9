/*
 * Collects Rhino-side helpers for the plug-in. Extension methods move mesh data between
 * RhinoCommon meshes and the native CoreMesh through raw pointers, convert between Rhino unit
 * systems and Data.Unit, gather render meshes and run spatial queries on a document, and defer
 * work to Rhino's Idle event with the main window focused. PrepareMeshData feeds both ToCoreMesh
 * overloads the vertex pointer and triangle indices they pass to native code. GpuSchedulingHint
 * probes a registry value once per process, and SyrarixLayers creates nested layer paths on
 * demand. JobCancellationManager keeps one current CancellationTokenSource, which document events
 * or three quick Escape taps, watched by a background polling loop, can cancel.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using syrarix.Core.Geometry;
using System.Drawing;
using System.Text.Json;
using System.Collections;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.DocObjects;
using Rhino.Commands;
using syrarix;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using Newtonsoft.Json;
using Command = Rhino.Commands.Command;
using Eto.Forms;
using Eto.Drawing;
using Rhino.PlugIns;
using Rhino.Collections;
using Rhino.UI;
using Brushes = System.Windows.Media.Brushes;
using syrarix.Utils;
using System.Threading.Tasks;
using syrarix.UI.Core;
using syrarix.UI;
using syrarix.SceneGeneration;
using syrarix.Data;
using System.Threading;

namespace syrarix.Utils
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Counter that each RunWithRhinoFocus call bumps atomically; an Idle handler compares its
        /// captured value with the current one, so only the newest pending request runs.
        /// </summary>
        private static int _rhinoFocusRequestVersion;

        public static bool InSelectionMenuCandidatePass(this DisplayPipeline display)
        {
            // Hot path: every Rhino display pipeline pass. Keep this to the two
            // first-class RhinoCommon values needed for selection-menu candidate
            // drawing.
            return display.DepthMode == DepthMode.AlwaysInFront
                && Rhino.ApplicationSettings.ChooseOneObjectSettings.DynamicHighlight;
        }

        /// <summary>
        /// A null object counts as not page-space; otherwise the result is true only for objects
        /// whose attributes place them on a layout page rather than in model space.
        /// </summary>
        public static bool IsPageSpaceObject(this RhinoObject obj)
        {
            if (obj is null)
                return false;

            return obj.Attributes?.Space == ActiveSpace.PageSpace;
        }

        /// <summary>
        /// Returns the ids of model-space objects whose world bounding boxes intersect queryBox,
        /// using a throwaway RTree built over the filtered object list. Matching is by box, so an
        /// object whose box crosses the query may have no actual geometry inside it.
        /// </summary>
        public static List<Guid> GetObjectIdsCrossingBox(
            this RhinoDoc doc,
            BoundingBox queryBox,
            ObjectType typeFilter = ObjectType.None)
        {
            List<Guid> result = new List<Guid>();

            RTree spatialIndex = new RTree();

            // ObjectType.None means no filter was given, so a default set of surface, brep, mesh,
            // block, SubD and extrusion types is used instead of matching nothing.
            ObjectType finalFilter = typeFilter == ObjectType.None
                ? ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion
                : typeFilter;

            // Hidden, deleted, reference, grip, light, phantom and block-definition objects are
            // excluded, leaving normal document objects of the chosen types.
            ObjectEnumeratorSettings enumSettings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = finalFilter,
                NormalObjects = true,
                IdefObjects = false,
                IncludeGrips = false,
                IncludeLights = false,
                IncludePhantoms = false,
                DeletedObjects = false,
                HiddenObjects = false,
                ReferenceObjects = false
            };
            // Layout objects are dropped so only model geometry is indexed; the list is
            // materialized because the search callback indexes into it by position.
            var list = doc.Objects.GetObjectList(enumSettings)
                .Where(obj => !obj.IsPageSpaceObject()).ToList();

            // counter advances for every object, including skipped ones, so each RTree element id
            // equals that object's position in list.
            int counter = 0;
            foreach (var obj in list)
            {
                var bbox = obj.Geometry.GetBoundingBox(false);

                // RhinoCommon's IsDegenerate returns 0 for a proper box and 1 for a box flat in
                // one direction; boxes that collapse to a line or point, or are invalid, return 2
                // or more and stay out of the index.
                if(bbox.IsDegenerate(2.3283064365386963e-10) < 2 )
                    spatialIndex.Insert(bbox, counter);
                counter++;
            }

            // search 3D space and collect results
            spatialIndex.Search(queryBox, (sender, args) => {
                // The RTree reports the id stored at insertion, which maps back into list to
                // recover the object's Guid.
                var setId = args.Id; // this is our index
                result.Add(list[setId].Id); // store the Id
            });
            return result;
        }
        /// <summary>
        /// Defers action to the next Rhino Idle event after giving the main window focus, so UI
        /// code such as a panel button can run commands as if they were typed in Rhino. When two
        /// calls arrive before Idle fires, for example as versions 1 and 2, the first handler sees
        /// the counter at 2 and does nothing, so only the latest action runs.
        /// </summary>
        internal static void RunWithRhinoFocus(Action action, bool cancelActiveCommand = true)
        {
            int requestVersion = Interlocked.Increment(ref _rhinoFocusRequestVersion);
            EventHandler handler = null;
            // The handler unsubscribes itself on its first call, so each request is attempted at
            // most once, even when it is superseded.
            handler = (_, __) =>
            {
                // RhinoApp.Wait() pumps Idle. Remove before completing the side
                // effect, so an embedded native window cannot re-enter this
                // completion by starting its own run loop.
                RhinoApp.Idle -= handler;
                if (requestVersion != Volatile.Read(ref _rhinoFocusRequestVersion))
                    return;
                RhinoApp.SetFocusToMainWindow();
                try
                {
                    // Exceptions from action are written to the command line with their type and
                    // message and are not rethrown, which keeps them out of Rhino's Idle event
                    // dispatch.
                    action();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[syrarix] Rhino focus action failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            };
            RhinoApp.Idle += handler;
            // With cancelActiveCommand false, the call only queues the deferred action and leaves
            // any running command alone.
            if (!cancelActiveCommand)
                return;

            // Immediate focus plus Rhino's Escape terminator is more responsive
            // than waiting for the viewport to release capture.
            RhinoApp.SetFocusToMainWindow();
            RhinoApp.RunScript("!", false);
        }

        /// <summary>
        /// The script runs from the Idle handler with the main window focused, after any active
        /// command has been cancelled through RunWithRhinoFocus's default.
        /// </summary>
        internal static void RunScriptWithRhinoFocus(string script, bool echo = true)
        {
            RunWithRhinoFocus(() => RhinoApp.RunScript(script, echo));
        }

        /// <summary>
        /// Maps a RhinoCommon unit system to the plug-in's Data.Unit. Only eight systems are
        /// covered, so a micron or decimeter model, for instance, falls to the default arm.
        /// </summary>
        internal static Data.Unit UnitSystemConverter(UnitSystem unitSystem)
        {
            // Unit systems without a counterpart map to Data.Unit.None rather than throwing.
            return unitSystem switch
            {
                UnitSystem.Millimeters => Data.Unit.Millimeter,
                UnitSystem.Meters => Data.Unit.Meter,
                UnitSystem.Inches => Data.Unit.Inch,
                UnitSystem.Centimeters => Data.Unit.Centimeter,
                UnitSystem.Yards => Data.Unit.Yard,
                UnitSystem.Miles => Data.Unit.Mile,
                UnitSystem.Kilometers => Data.Unit.Kilometer,
                UnitSystem.Feet => Data.Unit.Foot,
                _ => Data.Unit.None
            };
        }

        /// <summary>
        /// Converts a length in meters into the model units of doc, or of the active document when
        /// doc is null. With no document at all the target is meters, so the value passes through.
        /// When Data.Units.ConvertUnit reports failure, for example possibly for a unit mapped to
        /// None, the input is returned unchanged rather than throwing.
        /// </summary>
        internal static double ConvertMetersToDocumentUnitsOrDefault(double meters, RhinoDoc doc = null)
        {
            doc ??= RhinoDoc.ActiveDoc;
            Data.Unit target = doc is null
                ? Data.Unit.Meter
                : UnitSystemConverter(doc.ModelUnitSystem);
            return Data.Units.ConvertUnit(meters, Data.Unit.Meter, target, out double value)
                ? value
                : meters;
        }

        /// <summary>
        /// Inverse of ConvertMetersToDocumentUnitsOrDefault with the same fallbacks: with no
        /// document the input is treated as already in meters, and a failed conversion returns
        /// documentUnits as given.
        /// </summary>
        internal static double ConvertDocumentUnitsToMetersOrDefault(double documentUnits, RhinoDoc doc = null)
        {
            doc ??= RhinoDoc.ActiveDoc;
            Data.Unit source = doc is null
                ? Data.Unit.Meter
                : UnitSystemConverter(doc.ModelUnitSystem);
            return Data.Units.ConvertUnit(documentUnits, source, Data.Unit.Meter, out double value)
                ? value
                : documentUnits;
        }

        /// <summary>
        /// Checks whether a Rhino unit system and a Data.Unit name the same unit, using the same
        /// eight pairs as UnitSystemConverter. Unlike the converter, an unmapped Rhino system never
        /// matches anything, so UnitSystemEqual(UnitSystem.Microns, Data.Unit.None) is false even
        /// though UnitSystemConverter(Microns) returns None.
        /// </summary>
        internal static bool UnitSystemEqual(UnitSystem rhinoUnitSystem, Data.Unit unitSystem)
        {
            return rhinoUnitSystem switch
            {
                UnitSystem.Millimeters => unitSystem == Data.Unit.Millimeter,
                UnitSystem.Meters => unitSystem == Data.Unit.Meter,
                UnitSystem.Inches => unitSystem == Data.Unit.Inch,
                UnitSystem.Centimeters => unitSystem == Data.Unit.Centimeter,
                UnitSystem.Yards => unitSystem == Data.Unit.Yard,
                UnitSystem.Miles => unitSystem == Data.Unit.Mile,
                UnitSystem.Kilometers => unitSystem == Data.Unit.Kilometer,
                UnitSystem.Feet => unitSystem == Data.Unit.Foot,
                _ => false
            };
        }

        /// <summary>
        /// Updates Rhino's status-bar progress meter at most once per whole percent, which keeps UI
        /// pumping cheap inside tight loops. counter is zero-based, hence counter + 1: with
        /// totalCount 200, counter 49 gives 50 * 100 / 200 = 25 percent. lastPercentage is
        /// caller-owned state; a caller that starts it at 0 sees nothing until the first full
        /// percent.
        /// </summary>
        public static void StatusBarUpdatePercentage(int counter, int totalCount, ref int lastPercentage, string preLabel = "Processing", string postLabel= "")
        {
            // A non-positive total would divide by zero or give meaningless percentages, so the
            // call does nothing.
            if (totalCount <= 0) return;

            // Math.Min caps the value at 100 when counter runs past the last item. Integer
            // division truncates, so 1 of 3 items ((0+1)*100/3) shows 33.
            int percentage = Math.Min(100, ((counter+1) * 100) / totalCount);

            if (percentage > lastPercentage)
            {

                StatusBar.UpdateProgressMeter($"{preLabel} {percentage}% {postLabel}", percentage, true);
                // RhinoApp.Wait lets Rhino process pending messages, so the meter repaints during
                // a long loop on the UI thread.
                RhinoApp.Wait();
                lastPercentage = percentage;
            }
        }

        /// <summary>
        /// Calls Redraw on each view of the document directly; a null document or a null views
        /// collection is ignored.
        /// </summary>
        public static void RedrawFast(this RhinoDoc doc)
        {
            if (doc?.Views == null) return;
            foreach (var v in doc.Views)
                v.Redraw();
        }


        /// <summary>
        /// Decodes a Base64 string laid out as a 32-bit point count followed by that many X, Y, Z
        /// doubles, all little-endian as BinaryReader reads them, so two points take 4 + 2 * 24 =
        /// 52 bytes. Truncated data makes BinaryReader throw EndOfStreamException, and malformed
        /// Base64 throws FormatException.
        /// </summary>
        public static Point3d[] DecodeB64ToPoint3dArray(this string source)
        {
            byte[] raw = Convert.FromBase64String(source);

            using (var stream = new MemoryStream(raw))
            using (var reader = new BinaryReader(stream))
            {
                // The count comes from the data itself, so a negative value makes the array
                // allocation throw.
                int count = reader.ReadInt32();
                var pts = new Point3d[count];
                for (int i = 0; i < count; i++)
                    pts[i] = new Point3d(
                        reader.ReadDouble(),
                        reader.ReadDouble(),
                        reader.ReadDouble()
                    );
                return pts;
            }
        }

        /// <summary>
        /// Extrudes the outline given by points into a mesh centred on Z = 0: the base plane sits
        /// at -height / 2, so height 1 spans Z from -0.5 to 0.5. Returns null for too few points,
        /// or when the extrusion or the meshing fails.
        /// </summary>
        public static Mesh ExtrudeMesh(this Point3d[] points, double height = 1.0, bool closePolyline = true)
        {
            // An open profile needs two points and a closed one needs three; with closePolyline
            // true, two points would only make a degenerate loop.
            if (points.Length < 2 || (points.Length<3 && closePolyline))
                return null;

            var polyline = new Polyline(points);
            // Closure is tested by exact equality of the first and last points, so a profile that
            // ends a tiny distance from its start is treated as open and gets the start point
            // appended.
            bool isClosed = polyline[0] == polyline[polyline.Count - 1];
            if (!isClosed && closePolyline)
                polyline.Add(polyline[0]);

            Plane basePlane = Plane.WorldXY;
            basePlane.OriginZ = -height / 2.0;

            // The last argument asks for capped ends whenever the profile is closed, whether it
            // was given closed or closed here.
            var extrusion = Extrusion.Create(polyline.ToPolylineCurve(), basePlane, height, isClosed || closePolyline);
            if (extrusion == null)
                return null;

            var mesh = Mesh.CreateFromExtrusion(extrusion, MeshingParameters.Default);
            if (mesh == null)
                return null;

            // Compact strips unused vertices and other leftovers from meshing before the mesh is
            // returned.
            mesh.Compact();
            return mesh;
        }


        /// <summary>
        /// Gathers what both ToCoreMesh overloads hand to native code: the mesh's vertex array
        /// pointer, its vertex count and its face indices as triangles. ToIntArray(true) splits
        /// each quad into two triangles, so a mesh with one quad yields six indices and the callers
        /// pass 6 / 3 = 2 faces. A mesh with no faces is rejected with ArgumentNullException.
        /// </summary>
        private static (IntPtr vertexPtr, int vertexCount, int[] rhinoFaces) PrepareMeshData(Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            int[] rhinoFaces = mesh.Faces.ToIntArray(true);
            int vertexCount = mesh.Vertices.Count;

            if (rhinoFaces == null || rhinoFaces.Length == 0)
                throw new ArgumentNullException("faces");

            IntPtr vertexPtr = mesh.GetVertexArrayPointer();
            return (vertexPtr, vertexCount, rhinoFaces);
        }

        /// <summary>
        /// Returns a raw address for the mesh's native vertex array, reached through its non-const
        /// native pointer; a zero address is reported as ArgumentNullException rather than
        /// returned.
        /// </summary>
        public static IntPtr GetVertexArrayPointer(this Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            IntPtr pointerToVertexArray = NativeMethods.GetVertexArray(Rhino.Runtime.Interop.NativeGeometryNonConstPointer(mesh));

            if (pointerToVertexArray == IntPtr.Zero)
                throw new ArgumentNullException(nameof(pointerToVertexArray));
            return pointerToVertexArray;
        }
        /// <summary>
        /// Same pattern as GetVertexArrayPointer, but for the normals array.
        /// </summary>
        public static IntPtr GetNormalsArrayPointer(this Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            IntPtr pointerToVertexArray = NativeMethods.GetNormalsArray(Rhino.Runtime.Interop.NativeGeometryNonConstPointer(mesh));

            if (pointerToVertexArray == IntPtr.Zero)
                throw new ArgumentNullException(nameof(pointerToVertexArray));
            return pointerToVertexArray;
        }
        /// <summary>
        /// Same pattern as GetVertexArrayPointer, but for the texture-coordinate array.
        /// </summary>
        public static IntPtr GetUVsArrayPointer(this Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            IntPtr pointerToVertexArray = NativeMethods.GetUVsArray(Rhino.Runtime.Interop.NativeGeometryNonConstPointer(mesh));

            if (pointerToVertexArray == IntPtr.Zero)
                throw new ArgumentNullException(nameof(pointerToVertexArray));
            return pointerToVertexArray;
        }
        /// <summary>
        /// Applies xform to the mesh's texture coordinates in native code; the transform is passed
        /// by reference to the native call.
        /// </summary>
        public static void TransformUVs(this Rhino.Geometry.Mesh mesh, Transform xform)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            NativeMethods.TransformUVs(Rhino.Runtime.Interop.NativeGeometryNonConstPointer(mesh), ref xform);
        }

        /// <summary>
        /// Creates a native CoreMesh and has native code generate UVs for it from the Rhino
        /// vertices and triangles; padding, rotate, angleThresholdDeg and gridAlignment are passed
        /// through unchanged. The CoreMesh wrapper receives the native pointer created here.
        /// </summary>
        public static CoreMesh ToCoreMesh(this Mesh mesh, float padding, bool rotate= true,  float angleThresholdDeg = 30.0f, float gridAlignment = 0.0f)
        {
            var (vertexPtr, vertexCount, rhinoFaces) = PrepareMeshData(mesh);

            IntPtr coreMeshPtr = syrarix.Core.Geometry.NativeMethods.CreateNativeMesh();
            syrarix.Core.Geometry.NativeMethods.GenerateUVs(vertexPtr, vertexCount, rhinoFaces, rhinoFaces.Length / 3, coreMeshPtr, padding, rotate, angleThresholdDeg, gridAlignment);

            return new CoreMesh(coreMeshPtr);
        }

        /// <summary>
        /// Builds a CoreMesh from the Rhino vertex and triangle arrays without generating UVs,
        /// passing along the mesh's world bounding box with its corners narrowed to float.
        /// </summary>
        public static CoreMesh ToCoreMesh(this Mesh mesh)
        {
            var (vertexPtr, vertexCount, rhinoFaces) = PrepareMeshData(mesh);

            BoundingBox bboxRhino = mesh.GetBoundingBox(false);

            syrarix.Core.Geometry.BoundingBox bboxCoreMesh = new syrarix.Core.Geometry.BoundingBox(bboxRhino.Min.ToCoreVectorf(), bboxRhino.Max.ToCoreVectorf());

            return new CoreMesh(syrarix.Core.Geometry.NativeMethods.CreateMeshFromRhinoFormat(vertexPtr, vertexCount, rhinoFaces, rhinoFaces.Length / 3, bboxCoreMesh));
        }

        /// <summary>
        /// Copies a CoreMesh back into a new Rhino mesh with a single native call on the core
        /// mesh's vertex, index, normal and UV buffers. Returns null when buffers are empty or
        /// missing, when includeUVs is set but the UV count differs from the vertex count, or when
        /// the native call fails.
        /// </summary>
        public static Mesh ToRhinoMesh(this CoreMesh coreMesh, bool includeUVs = true)
        {
            if (coreMesh is null)
                throw new ArgumentNullException(nameof(coreMesh));

            int vertexCount = coreMesh.VertexCount;
            IntPtr vertexPtr = coreMesh.VertexPointer;
            int indexCount = coreMesh.RhinoIndexCount;
            IntPtr indexPtr = coreMesh.RhinoIndexPointer;

            if (vertexCount <= 0 || indexCount <= 0 || vertexPtr == IntPtr.Zero || indexPtr == IntPtr.Zero)
                return null;

            IntPtr uvPtr = IntPtr.Zero;
            if (includeUVs)
            {
                if (coreMesh.UVCount != vertexCount)
                    return null;
                uvPtr = coreMesh.UVPointer;
                if (uvPtr == IntPtr.Zero)
                    return null;
            }

            // Stored normals are used only when there is one per vertex; with any other count the
            // pointer stays zero and normals are computed after creation. A matching count with a
            // null pointer is treated as broken data and yields null.
            int storedNormalCount = coreMesh.StoredNormalCount;
            IntPtr normalPtr = storedNormalCount == vertexCount ? coreMesh.NormalPointer : IntPtr.Zero;
            if (normalPtr == IntPtr.Zero && storedNormalCount == vertexCount)
                return null;

            // 0 for quad indices, we are dealing with pure triangles here
            IntPtr pMesh = NativeMethods.CreateMeshFromArrayPointers(vertexPtr, vertexCount, true, indexPtr, indexCount, normalPtr, uvPtr, IntPtr.Zero);
            if (pMesh == IntPtr.Zero)
                return null;

            Mesh result = (Mesh)Rhino.Runtime.Interop.CreateFromNativePointer(pMesh);
            result.Faces.Count = indexCount;
            result.Vertices.Count = vertexCount;
            if (normalPtr != IntPtr.Zero)
                result.Normals.Count = vertexCount;
            else
                result.Normals.ComputeNormals();
            if (includeUVs)
                result.TextureCoordinates.Count = vertexCount;
            return result;
        }

        /// <summary>
        /// Builds a Rhino point cloud natively from points, with optional per-point color
        /// references and values. Either optional array may be null, but when given, its length
        /// must equal the point count or ArgumentException is thrown. An empty or null point array,
        /// or a zero native pointer, gives null.
        /// </summary>
        internal static PointCloud CreatePointCloudFromArrays(
            Point3d[] points,
            int[] colorRefs,
            double[] values)
        {
            if (points == null || points.Length == 0)
                return null;

            int count = points.Length;
            if (colorRefs != null && colorRefs.Length != count)
                throw new ArgumentException("Point-cloud color array length must match point count.", nameof(colorRefs));
            if (values != null && values.Length != count)
                throw new ArgumentException("Point-cloud value array length must match point count.", nameof(values));

            IntPtr ptr = NativeMethods.CreatePointCloudFromArrays(points, count, colorRefs, values);
            if (ptr != IntPtr.Zero)
            {
                return (PointCloud)Rhino.Runtime.Interop.CreateFromNativePointer(ptr);
            }
            return null;
        }







        /// <summary>
        /// Returns a copy of originalMesh whose vertex positions are replaced by the core mesh's
        /// float positions, keeping the original faces; this relies on both meshes listing their
        /// vertices in the same order. The buffer holds X, Y, Z floats in sequence, so 4 vertices
        /// are read as 12 floats. When the counts differ or the pointer is zero, null is returned.
        /// </summary>
        public static Mesh ToRhinoMeshEx(this CoreMesh coreMesh, Mesh originalMesh)
        {
            if (coreMesh is null)
                throw new ArgumentNullException(nameof(coreMesh));
            if (originalMesh is null)
                throw new ArgumentNullException(nameof(originalMesh));

            Mesh rm = originalMesh.DuplicateMesh();

            int count = coreMesh.VertexCount;
            IntPtr ptr = coreMesh.VertexPointer;
            if (ptr != IntPtr.Zero && count == rm.Vertices.Count)
            {
                var verts = new float[count * 3];
                System.Runtime.InteropServices.Marshal.Copy(ptr, verts, 0, count * 3);
                // Faces keep referring to valid indices because the vertices are added back in the
                // same number and order.
                rm.Vertices.Clear();
                for (int i = 0; i < count; i++)
                    rm.Vertices.Add(verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2]);
                // Normals are recomputed because the copied ones describe the previous positions.
                rm.Normals.ComputeNormals();
                return rm;
            }
            return null;
        }
         /// <summary>
         /// Writes the core mesh's UVs into this mesh natively. The native call receives only the
         /// UV pointer and no count, so it relies on the two meshes having matching vertex layouts.
         /// </summary>
         public static void UpdateTextureCoordinates(this Rhino.Geometry.Mesh mesh, CoreMesh coreMesh)
         {
            if(mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (coreMesh == null || coreMesh.UVPointer == IntPtr.Zero)
                throw new ArgumentNullException(nameof(coreMesh.UVPointer));
            NativeMethods.SetMeshTextureCoordinates(Rhino.Runtime.Interop.NativeGeometryNonConstPointer(mesh), coreMesh.UVPointer);
         }



        /// <summary>
        /// Returns one triangle-only mesh for an object, trying in order: a vegetation element's
        /// dynamic preview mesh, then its active-season mesh, then block contents flattened by
        /// GetMeshesFromInstanceObjects, then the object's render meshes, created with fast render
        /// parameters when none exist. Returns null for a null object or when no mesh is found; an
        /// invalid merged mesh that culling cannot repair makes RemoveDegenerateRenderFaces throw.
        /// </summary>
        public static Mesh ExtractRenderMesh(this Rhino.DocObjects.RhinoObject obj)
        {
            if (obj == null)
                return null;

            // DynamicMesh / dynamic-preview çalışmak isteyebilir
            if (obj is VegetationElement ve)
            {
                // Vegetation meshes are only triangulated before they are returned; they skip the
                // validity check applied on the other paths.
                if (VegetationElement.TryGetDynamicPreviewMesh(obj.Id, out var dynamicPreview))
                {
                    // Sim/analysis/dynamic overlay senaryolarında quad bırakmayalım
                    dynamicPreview.Faces.ConvertQuadsToTriangles();
                    return dynamicPreview;
                }

                if (ve.TryGetActiveSeasonMesh(out var baked))
                {
                    baked.Faces.ConvertQuadsToTriangles();
                    return baked;
                }
            }

            Mesh[] rawMeshes;

            // Instance objeleri için özel nurbs
            if (obj.ObjectType == ObjectType.InstanceReference)
            {
                rawMeshes = GetMeshesFromInstanceObjects((InstanceObject)obj);
            }
            else
            {
                // Both the default and the fast meshing parameters are checked, so render meshes
                // are created only when neither kind exists; false means custom meshing parameters
                // are not ignored.
                if (obj.MeshCount(MeshType.Render, MeshingParameters.Default) == 0
                    && obj.MeshCount(MeshType.Render, MeshingParameters.FastRenderMesh) == 0)
                {
                    obj.CreateMeshes(MeshType.Render, MeshingParameters.FastRenderMesh, false);
                }

                rawMeshes = obj.GetMeshes(MeshType.Render);
            }

            if (rawMeshes == null || rawMeshes.Length == 0)
                return null;

            Mesh result;

            // 🔥 TEK PARÇA → KESİNLİKLE DUPLICATE YOK
            if (rawMeshes.Length == 1)
            {
                // A single mesh is used as GetMeshes or the block path returned it, so the
                // triangulation below runs on that instance directly.
                result = rawMeshes[0];
            }
            else
            {
                // Several pieces, such as the faces of a polysurface or the members of a block,
                // are appended into one new mesh.
                result = new Mesh();
                result.Append(rawMeshes);
            }

            // EN KRİTİK: comparison/render buffer path'inde quad sınıfı bırakma.
            // Triangle-only cache daha uzun yaşar ve quad union hatalarını önler.
            result.Faces.ConvertQuadsToTriangles();

            return RemoveDegenerateRenderFaces(result);
        }

        /// <summary>
        /// A valid mesh comes back as the same instance. Otherwise a copy has its degenerate faces
        /// culled and is returned only if at least one face was removed and the result validates.
        /// In every other case the copy is disposed, and the exception carries Rhino's validity log
        /// for the original mesh.
        /// </summary>
        internal static Mesh RemoveDegenerateRenderFaces(Mesh mesh)
        {
            if (mesh.IsValid)
                return mesh;

            var cleaned = mesh.DuplicateMesh();
            if (cleaned.Faces.CullDegenerateFaces() > 0 && cleaned.IsValid)
                return cleaned;

            cleaned.Dispose();
            mesh.IsValidWithLog(out string log);
            throw new InvalidOperationException("Invalid analysis render mesh: " + log);
        }




        /// <summary>
        /// Flattens a block instance into render meshes in world space. A nested instance recurses
        /// first and comes back already placed in its parent definition's space; each level then
        /// duplicates the meshes and applies its own InstanceXform. A mesh two levels deep
        /// therefore ends up transformed by the inner and then the outer xform. Null meshes are
        /// skipped.
        /// </summary>
        public static Mesh[] GetMeshesFromInstanceObjects(this InstanceObject instanceObject)
        {
            List<Mesh> meshes = new List<Mesh>();

            InstanceDefinition definition = instanceObject.InstanceDefinition;
            Transform instanceXform = instanceObject.InstanceXform;

            IEnumerable<RhinoObject> instanceObjects = definition.GetObjects();
            foreach (Rhino.DocObjects.RhinoObject localInstanceObject in instanceObjects)
            {

                Mesh[] tempRenderMeshes;
                if (localInstanceObject.ObjectType == ObjectType.InstanceReference)
                {
                    //rhinoObject will be an instance if this definition contains another instance object. In that case we need to call this method recursively.
                    tempRenderMeshes = GetMeshesFromInstanceObjects((InstanceObject)localInstanceObject);
                }
                else
                {
                    // It is not instance
                    if (localInstanceObject.MeshCount(MeshType.Render, MeshingParameters.Default) == 0 && localInstanceObject.MeshCount(MeshType.Render, MeshingParameters.FastRenderMesh) == 0)
                    {
                        // We didn't find "Render" meshes, just Analysis one - build the render mesh
                        localInstanceObject.CreateMeshes(MeshType.Render, MeshingParameters.FastRenderMesh, false);
                    }
                    tempRenderMeshes = localInstanceObject.GetMeshes(MeshType.Render);
                }

                foreach (Mesh m in tempRenderMeshes)
                {
                    // Duplicating means the transform is applied to a copy rather than to the mesh
                    // returned by GetMeshes or by a deeper call.
                    var tempM = m?.DuplicateMesh();
                    if (tempM == null)
                        continue;

                    tempM.Transform(instanceXform);
                    // In case of instance object with polysurface (or extrusion?) as its definition's objects this will add multiple meshes, otherwise just one.
                    meshes.Add(tempM);
                }
            }

            return meshes.ToArray();
        }




        /// <summary>
        /// Narrowing to float keeps about seven significant digits, so coordinates far from the
        /// origin lose precision; for example, 1000000.123 becomes 1000000.125.
        /// </summary>
        public static syrarix.Core.Geometry.Vector3f ToCoreVectorf(this Point3d point) => new((float)point.X, (float)point.Y, (float)point.Z);

        /// <summary>
        /// The double-precision conversions carry X, Y and Z across without loss in either
        /// direction.
        /// </summary>
        public static syrarix.Core.Geometry.Vector3d ToCoreVectord(this Point3d point) => new(point.X, point.Y, point.Z);
        public static Point3d ToRhinoPoint(this syrarix.Core.Geometry.Vector3d vector) => new(vector.X, vector.Y, vector.Z);

        public static syrarix.Core.Geometry.Vector3f ToCoreVectorf(this Rhino.Geometry.Vector3d vector) => new((float)vector.X, (float)vector.Y, (float)vector.Z);





        /// <summary>
        /// Stops the stopwatch, logs the elapsed milliseconds on the UI thread and restarts it, so
        /// successive calls time consecutive segments: calls at 120 ms and 300 ms after the start
        /// log 120 and 180.
        /// </summary>
        public static void LogTime(this Stopwatch sw, string text)
        {
            sw.Stop();
            // ms is captured before the call is marshaled, so the logged value excludes time spent
            // waiting for the UI thread.
            var ms = sw.ElapsedMilliseconds;
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine($"{text}: {ms} ms")));
            sw.Restart();
        }
        /// <summary>
        /// Writes text to the command line through the UI thread, so it can be called from
        /// background tasks.
        /// </summary>
        public static void Log(this string text)
        {
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine(text)));
        }
    }

    /// <summary>
    /// Checks once per process whether Windows hardware-accelerated GPU scheduling is on and, if it
    /// is not, prints advice to enable it.
    /// </summary>
    internal static class GpuSchedulingHint
    {
        private static bool _checked;

        public static void MaybeShowOnce()
        {
            if (_checked) return;
            // The flag is set before probing, so a failed registry read is not retried on later
            // calls.
            _checked = true;
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
                var raw = key?.GetValue("HwSchMode");
                // A missing key or value, or a non-integer value, becomes -1 and so leads to the
                // advice line.
                int mode = raw is int i ? i : -1;
                if (mode == 2) return; // already on
                RhinoApp.WriteLine("syrarix: enabling Windows hardware-accelerated GPU scheduling (Settings > System > Display > Graphics > Change default graphics settings) can noticeably improve viewport smoothness while simulations run. A restart is required after enabling it.");
            }
            catch { /* ignore probe issues */ }
        }
    }

    /// <summary>
    /// Layer path names used by the plug-in, joined with Rhino's '::' full-path separator.
    /// </summary>
    internal static class SyrarixLayers
    {
        internal const string Separator = "::";
        internal const string Root = "syrarix";
        internal const string Analysis = "Analysis";
        internal const string Wind = "Wind";
        internal const string WindSimulationObjectsPath = Root + Separator + Analysis + Separator + Wind + Separator + "Simulation Objects";

        /// <summary>
        /// Returns the layer at fullPath, creating each missing level from the root down. For the
        /// wind simulation path that means up to four layers, syrarix, Analysis, Wind and
        /// Simulation Objects, each parented to the one before. Only the last level takes
        /// defaultColor; created ancestors are black, and existing layers keep their colors.
        /// </summary>
        internal static Rhino.DocObjects.Layer EnsureLayer(
            RhinoDoc doc,
            string fullPath,
            System.Drawing.Color? defaultColor = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0)
                return doc.Layers[existing];

            // Empty and whitespace-only segments are skipped and names are trimmed, so 'A:: ::B'
            // resolves like 'A::B'.
            string[] segments = fullPath.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            Guid parentId = Guid.Empty;
            string currentPath = string.Empty;
            int layerIndex = -1;

            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i].Trim();
                if (string.IsNullOrWhiteSpace(segment)) continue;

                currentPath = string.IsNullOrEmpty(currentPath) ? segment : currentPath + Separator + segment;
                layerIndex = doc.Layers.FindByFullPath(currentPath, -1);
                if (layerIndex < 0)
                {
                    layerIndex = doc.Layers.Add(new Rhino.DocObjects.Layer
                    {
                        Name = segment,
                        ParentLayerId = parentId,
                        Color = i == segments.Length - 1 ? (defaultColor ?? System.Drawing.Color.Black) : System.Drawing.Color.Black
                    });
                    if (layerIndex < 0)
                        throw new InvalidOperationException("Unable to create layer '" + currentPath + "'.");
                }
                // The next level is parented by the Guid of the layer just found or created.
                parentId = doc.Layers[layerIndex].Id;
            }

            // This is reached when every segment was blank, so nothing was found or created.
            if (layerIndex < 0)
                throw new InvalidOperationException("Unable to resolve layer '" + fullPath + "'.");
            return doc.Layers[layerIndex];
        }
    }

    /// <summary>
    /// Tracks one cancellable job at a time. Register cancels whatever job was current, stores the
    /// new source, subscribes to document events and starts an Escape-polling task. StopInternal
    /// clears the slot and removes those subscriptions.
    /// </summary>
    public static class JobCancellationManager
    {
        private static readonly object _lock = new object();
        private static CancellationTokenSource _currentCts;
        private static Task _monitorTask;
        private static bool _isMonitoring = false;

        /// <summary>
        /// Windows virtual-key code for Escape, polled with GetAsyncKeyState, which reads the key's
        /// physical state whichever window has focus.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        public static void Register(CancellationTokenSource cts)
        {
            // Stop only older registered jobs. Analysis and legacy EnergyPlus
            // compatibility can overlap; killing the newcomer would silently
            // discard its submitted result.
            Stop(cancel: true, reason: "New Job Started");

            lock (_lock)
            {
                _currentCts = cts;
                _isMonitoring = true;
            }

            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.NewDocument += OnDocEvent;
            RhinoDoc.CloseDocument += OnDocEvent;

            // The polling task runs on the thread pool and ends when _isMonitoring turns false or
            // after a triple-Escape abort.
            _monitorTask = Task.Run(MonitorLoop);
        }

        /// <summary>
        /// Stops whichever job is current. With the default cancel false the token is not
        /// cancelled: monitoring just ends and the slot is cleared.
        /// </summary>
        public static void Stop(bool cancel = false, string reason = "udgW")
        {
            StopInternal(expectedCts: null, cancel, reason);
        }

        /// <summary>
        /// Acts on the current job only if cts is still that job; a null source is ignored rather
        /// than treated as meaning any job.
        /// </summary>
        public static void Stop(CancellationTokenSource cts, bool cancel = false, string reason = "udgW")
        {
            if (cts == null)
                return;
            StopInternal(cts, cancel, reason);
        }

        /// <summary>
        /// Shared by both Stop overloads, and returns at once when nothing is registered. When
        /// expectedCts is a superseded source, only that source is cancelled, if cancel is set, and
        /// the current job keeps running. Otherwise monitoring ends, the current source is
        /// cancelled when cancel is true, and the reason is logged only if that cancellation
        /// actually happened.
        /// </summary>
        private static void StopInternal(CancellationTokenSource expectedCts, bool cancel, string reason)
        {
            lock (_lock)
            {
                if (!_isMonitoring && _currentCts == null) return;
                if (expectedCts != null && !ReferenceEquals(_currentCts, expectedCts))
                {
                    if (cancel && !expectedCts.IsCancellationRequested)
                    {
                        try { expectedCts.Cancel(); }
                        catch { /* source may already be disposed */ }
                    }
                    return;
                }

                _isMonitoring = false;

                if (cancel && _currentCts != null && !_currentCts.IsCancellationRequested)
                {
                    try { _currentCts.Cancel(); } catch { }

                    if (!string.IsNullOrEmpty(reason))
                    {
                        // Rhino UI thread üzerinden log basabilmek için (Opsiyonel)
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine($"[Job Cancellation] {reason}")));
                    }
                }

                _currentCts = null;
            }

            // Handlers are removed outside the lock; in .NET, removing a handler that is not
            // attached has no effect.
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.NewDocument -= OnDocEvent;
            RhinoDoc.CloseDocument -= OnDocEvent;
        }

        // Doc değişirse iptal et
        private static void OnDocEvent(object sender, DocumentEventArgs e)
        {
            // Both NewDocument and CloseDocument route here and cancel the current job.
            Stop(cancel: true, reason: "Document Context Changed");
        }

        // Merge import'ta iptale düşmesin
        private static void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Merge is true when a file is imported into the open document, which leaves the
            // current job running; a real open cancels it.
            if (!e.Merge)
            {
                Stop(cancel: true, reason: "Opening New Document");
            }
        }

        /// <summary>
        /// Polls Escape every 30 ms and counts releases rather than presses, so holding the key
        /// counts once. A release within 1000 ms of the previous one extends the streak; otherwise
        /// the count restarts at 1. Releases at 0, 600 and 1100 ms count 1, 2, 3 and abort the job,
        /// while releases at 0 and 1200 ms count 1 and 1. Until the third tap, the number of
        /// remaining taps is printed.
        /// </summary>
        private static async Task MonitorLoop()
        {
            int tapCount = 0;
            // DateTime.MinValue makes the first release always start a new count.
            DateTime lastTapTime = DateTime.MinValue;
            bool wasDown = false;

            while (_isMonitoring)
            {
                bool isDown = IsEscDown();

                // Basma & Bırakma Anları (Edge Detect)
                if (!isDown && wasDown)
                {
                    var now = DateTime.Now;

                    // 1000ms içindeyse sayacı artır, değilse baştan başlat
                    if ((now - lastTapTime).TotalMilliseconds < 1000)
                        tapCount++;
                    else
                        tapCount = 1;

                    lastTapTime = now;

                    // UI Feedback ("Daha kaç kez basılmalı")
                    if (tapCount < 3)
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine($"[Job Cancellation] Tap ESC {3 - tapCount} more times to abort.");
                        }));
                    }
                    else
                    {
                        // Stop also clears _isMonitoring, and the break leaves the loop without
                        // waiting for the next check.
                        Stop(cancel: true, reason: "User Abort (3x ESC Tap)");
                        break; // Döngüyü kır, iş bitti
                    }
                }
                wasDown = isDown;

                await Task.Delay(30); // CPU'yu yormayalım, responsive kalsın
            }
        }

        private static bool IsEscDown()
        {
            // The high bit, 0x8000, of GetAsyncKeyState's result is set while the key is down.
            return (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
        }
    }
}
