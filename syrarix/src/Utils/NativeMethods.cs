using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace syrarix.Utils
{
    /// <summary>
    /// Provides native P/Invoke methods for interacting with Rhino mesh objects.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Every import below loads this one library name, so renaming the file or changing this
        /// constant affects all of them together.
        /// </summary>
        private const string RhinoWrapperDll = "RhinoMeshWrapper.dll";

        /// <summary>
        /// Sets the array capacity of a mesh, pre-allocating memory for vertices and faces.
        /// </summary>
        /// <param name="vertexCount">Number of vertices to allocate.</param>
        /// <param name="faceCount">Number of faces to allocate.</param>
        /// <returns>Returns a new mesh instance with pre-allocated capacity.</returns>
        /// <remarks>
        /// This is more efficient than the same function provided by Rhinocommon, 
        /// because it provides direct control over the native object.
        /// </remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr SetMeshArrayCapacity(int vertexCount, int faceCount);

        /// <summary>
        /// Retrieves a array of faces that are used for constructing the mesh.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a face collection.</param>
        /// <returns>Returns a reference to the mesh faces collection.</returns>
        /// <remarks>
        /// This is more memory efficient than the same function provided by Rhinocommon, 
        /// but at the cost of provding QuadFace datasets instead MeshFace datasets.
        /// </remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetFaceArray(IntPtr mesh);

        /// <summary>
        /// Retrieves a array of colors that are applied to the mesh vertices.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a colors collection.</param>
        /// <returns>Returns a reference to the mesh colors collection.</returns>
        /// <remarks>
        /// This is faster than the same function provided by Rhinocommon, 
        /// but realistically the gain won't be as substantial as when using other native functions.
        /// </remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetVertexColorsArray(IntPtr mesh);

        /// <summary>
        /// Retrieves a array of full precision doubles containing the vertex positions for a triangle mesh.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a vertices collection.</param>
        /// <returns>Returns a reference to the mesh double precision vertices collection.</returns>
        /// <remarks><para>
        /// While more memory consuming, this is greater than the same function provided by Rhinocommon.
        /// It might be unoticeable for light weight meshes, but heavy weight meshes can see 
        /// a big performance leap when retrieving its vertices.
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetVertexArrayDouble(IntPtr mesh);

        /// <summary>
        /// Retrieves a array of full precision floats containing the vertex positions for a triangle mesh.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a vertices collection.</param>
        /// <returns>Returns a reference to the mesh float precision vertices collection.</returns>
        /// <remarks><para>
        /// The recommendation is to use this function over GetVertexArrayDouble for 
        /// retrieving 10k+ vertices meshes, due to its better memory efficiency. 
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetVertexArray(IntPtr mesh);

        /// <summary>
        /// Retrieves a array of normals for a mesh, if any.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a normals collection.</param>
        /// <returns>Returns a reference to the mesh normals collection.</returns>
        /// <remarks><para>
        /// This function faster than the same function provided by Rhinocommon.
        /// While realistically the gain won't be as substantial as when using other 
        /// native functions, it still doesnt force the garbage collector to run 
        /// for possible clean up.
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetNormalsArray(IntPtr mesh);

        /// <summary>
        /// Retrieves a array of UVs (or TexCoords) for a mesh, if any.
        /// Useful to extract large datasets quickly from a mesh with multiple objects.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a UVS/TexCoords collection.</param>
        /// <returns>Returns a reference to the mesh UV/TexCoords collection.</returns>
        /// <remarks><para>
        /// This function faster than the same function provided by Rhinocommon.
        /// While realistically the gain won't be as substantial as when using other 
        /// native functions, it still doesnt force the garbage collector to run 
        /// for possible clean up.
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr GetUVsArray(IntPtr mesh);

        /// <summary>
        /// Transforms (rotates, scales, shear) the UVs (a.k.a. TexCoords) of a mesh.
        /// Allowing to move, rotate and stretch textures on top of a mesh.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh to extract a UVS/TexCoords collection.</param>
        /// <param name="xform">A transform that should be applied to the UVs.</param>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern void TransformUVs(IntPtr mesh, ref Transform xform);

        /// <summary>
        /// Directly sets the texture coordinates of an existing mesh using a pre-marshalled array of Point2d.
        /// This avoids the massive overhead of iterating RhinoCommon's mesh.TextureCoordinates list element-by-element.
        /// </summary>
        /// <param name="mesh">The pointer of the mesh</param>
        /// <param name="uvPtr">The pointer from Marshal.AllocCoTaskMem containing N * 16 bytes of Point2d data (x, y doubles).</param>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern void SetMeshTextureCoordinates(IntPtr mesh, IntPtr uvPtr);

        /// <summary>
        /// Copies vertices, faces, normals, color channel and texture coordinates
        /// from a source mesh to a destination mesh.
        /// </summary>
        /// <param name="sourceMesh">The pointer of the mesh to extract the vertices, faces, normals and texture coordinates.</param>
        /// <param name="destinationMesh">The pointer of the mesh to recieve the content.</param>
        /// <remarks>
        /// This is more efficient than the same function provided by Rhinocommon, 
        /// because it provides direct control over the native object.
        /// </remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern void FastAppendMesh(IntPtr sourceMesh, IntPtr destinationMesh);

        /// <summary>
        /// Creates a new mesh from selected faces of an existing mesh.
        /// </summary>
        /// <param name="sourceMesh">The mesh from which to select faces.</param>
        /// <param name="faceIndices">Array of face indices to include in the new mesh.</param>
        /// <param name="indicesCount">Number of face indices in the array.</param>
        /// <returns>Returns a pointer to the new mesh containing only the specified faces.</returns>
        /// <remarks><para>
        /// This is more efficient than the same function provided by Rhinocommon, 
        /// because it provides direct control over the native object.
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, SetLastError = false)]
        public static extern IntPtr CreateMeshFromSelectedFaces(IntPtr sourceMesh, int[] faceIndices, int indicesCount);

        /// <summary>
        /// Creates a new mesh instance with the specified array data.
        /// </summary>
        /// <param name="vertices">The array of vertex positions.</param>
        /// <param name="vertexCount">The vertices length.</param>
        /// <param name="faces">The array of mesh faces.</param>
        /// <param name="faceCount">The faces length.</param>
        /// <param name="normals">The optional array of normals.</param>
        /// <param name="texCoords">The optional array of texture coordinates.</param>
        /// <param name="colors">The optional array of vertex colors.</param>
        /// <returns>Returns a new mesh instance with the specified array data.</returns>
        /// <remarks><para>
        /// This approach is faster and lot more efficient than 
        /// the same function provided by Rhinocommon, because it provides 
        /// direct control over the native object and partial allocation parameters tracking.
        /// </para></remarks>
        public static IntPtr CreateMeshFromArrays(
                [In] Point3d[] vertices, int vertexCount,
                [In] MeshFace[] faces, int faceCount,
                [In] Vector3f[] normals,
                [In] Point2d[] texCoords,
                [In] Color[] colors)
        {
            return CreateMeshFromArraysNative(vertices, vertexCount, false, faces, faceCount, normals, texCoords, colors);
        }

        [DllImport(RhinoWrapperDll, EntryPoint = "CreateMeshFromArrays", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateMeshFromArraysNative(
                [In] Point3d[] vertices, int vertexCount,
                [MarshalAs(UnmanagedType.Bool)] bool verticesAreFloat,
                [In] MeshFace[] faces, int faceCount,
                [In] Vector3f[] normals,
                [In] Point2d[] texCoords,
                [In] Color[] colors);

        /// <summary>
        /// Creates a new mesh instance from ABI-compatible unmanaged vertex and face records.
        /// This avoids object-array callback marshaling for very large generated meshes.
        /// </summary>
        [DllImport(RhinoWrapperDll, EntryPoint = "CreateMeshFromArrays", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateMeshFromArrayPointers(
                IntPtr vertices, int vertexCount,
                [MarshalAs(UnmanagedType.Bool)] bool verticesAreFloat,
                IntPtr faces, int faceCount,
                IntPtr normals,
                IntPtr texCoords,
                IntPtr colors);

        /// <summary>
        /// Creates a point cloud from arrays of points, colors and values.
        /// </summary>
        /// <param name="points">Array of 3D points.</param>
        /// <param name="pointCount">Number of points.</param>
        /// <param name="colorRefs">Array of color references.</param>
        /// <param name="values">Array of scalar values.</param>
        /// <returns>Returns a pointer to the created point cloud.</returns>
        /// <remarks><para>
        /// Points are added to the cloud without modification.
        /// Color and value are attached as point data.
        /// </para><para>
        /// This is more efficient than using RhinoCommon's PointCloud methods,
        /// because it provides direct control over the native object.
        /// </para></remarks>
        [DllImport(RhinoWrapperDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreatePointCloudFromArrays(
            [In] Point3d[] points,
            int pointCount,
            [In] int[] colorRefs,
            [In] double[] values);
    }
}
