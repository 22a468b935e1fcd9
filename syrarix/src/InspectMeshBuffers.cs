/*
 * Copies a Rhino mesh's vertex positions and triangle indices into OpenGL buffers and records them
 * in a vertex array object for drawing. Upload begins with Cleanup, which queues the old ids on
 * GLResourceManager for later deletion instead of deleting them here. The public ids and
 * IndexCount then describe only the latest mesh, and stay zero for a null or empty mesh.
 */
using System;
using syrarix.Utils;
using OpenGL;
using Rhino.Geometry;

namespace syrarix
{
    internal class InspectMeshBuffers
    {
        public uint VaoId, VboVertices, Ibo;
        public int IndexCount;

        public unsafe void Upload(Mesh mesh)
        {
            Cleanup();

            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0) return;

            int vertexCount = mesh.Vertices.Count;
            // With true, quads are split into triangles, so a single quad face yields 6 indices.
            int[] faceIndices = mesh.Faces.ToIntArray(true);
            IndexCount = faceIndices.Length;

            uint[] buffers;

            // 1. Upload Vertices
            GLWrapper.glGenBuffers(1, out buffers); VboVertices = buffers[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            // Three floats per vertex, so 4 vertices give 48 bytes.
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, vertexCount * 3 * sizeof(float), mesh.GetVertexArrayPointer(), GLWrapper.GL_STATIC_DRAW);

            // 2. Upload Indices
            GLWrapper.glGenBuffers(1, out buffers); Ibo = buffers[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
            // Pins the index array so it cannot move while glBufferData reads it.
            fixed (int* iPtr = faceIndices)
            {
                GLWrapper.glBufferData(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, faceIndices.Length * sizeof(int), (nint)iPtr, GLWrapper.GL_STATIC_DRAW);
            }

            // 3. Setup VAO
            GLWrapper.glGenVertexArrays(1, out buffers); VaoId = buffers[0];
            GLWrapper.glBindVertexArray(VaoId);

            GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            GLWrapper.glVertexPointer(3, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

            // The element buffer binding is part of the bound VAO's state, so drawing with VaoId
            // uses Ibo.
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);

            // Unbind
            GLWrapper.glBindVertexArray(0);
            // The VAO is unbound first, so clearing the element binding below leaves Ibo attached
            // to the VAO.
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
        }

        /// <summary>
        /// Each id is zeroed after it is queued, so a second call queues nothing again.
        /// </summary>
        public void Cleanup()
        {
            if (VaoId != 0)
            {
                GLResourceManager.VaosToDelete.Enqueue(VaoId);
                VaoId = 0;
            }
            if (VboVertices != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(VboVertices);
                VboVertices = 0;
            }
            if (Ibo != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(Ibo);
                Ibo = 0;
            }
            IndexCount = 0;
        }
    }
}
