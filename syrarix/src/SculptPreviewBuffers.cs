/*
 * Keeps CPU copies of a sculpted mesh's positions and normals, collects per-vertex edits between
 * uploads, and sends them to the GPU vertex and normal buffers in one Flush. Queue writes edits
 * into the shared arrays, records each touched vertex once, and grows the bounding box; it touches
 * only managed memory. Flush does the deferred first mesh upload, then either scatters only the
 * dirty vertices with a compute shader or re-uploads both arrays in full. SculptStorageScope saves
 * the storage, array-buffer and VAO bindings that Flush changes and puts them back when it is
 * disposed.
 */
using syrarix.Core.Geometry;
using syrarix.Data;

namespace syrarix
{
    /// <summary>
    /// GPU mesh entirely owned by a sculpt preview. Kernel batches queue per-vertex
    /// rewrites, then one compatibility compute shader applies all of them at once.
    /// </summary>
    internal sealed class SculptPreviewBuffers : IDisposable
    {
        private const uint Storage = OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER;
        /// <summary>
        /// The starting mesh is uploaded on the first Flush and then dropped; it is disposed there
        /// or in Dispose only when _ownsInitial is set.
        /// </summary>
        private CoreMesh? _initial; private readonly bool _ownsInitial;
        /// <summary>
        /// Three floats per vertex in each array; Positions and Normals hand out these same arrays,
        /// so writes made by Queue show through them.
        /// </summary>
        private readonly float[] _positions, _normals; private readonly byte[]? _colors; private readonly GradientBinding _gradient;
        /// <summary>
        /// _dirty is the membership flag for _indices, so each vertex id appears in _indices at
        /// most once between flushes.
        /// </summary>
        private readonly bool[] _dirty; private readonly List<int> _indices = new();
        /// <summary>
        /// The scatter program and the updates buffer are created lazily on the first sparse flush;
        /// _capacity counts floats, not bytes, allocated in _updates.
        /// </summary>
        private uint _scatter, _updates; private int _capacity; private bool _disposed;
        internal TerrainMeshBuffers Buffers { get; } = new();
        internal long UploadedBytes { get; private set; }
        internal long UploadCount { get; private set; }
        internal double LastUploadMilliseconds { get; private set; }
        internal string? Error { get; private set; }
        internal bool ForceDenseUpload { get; set; }
        internal float[] Positions => _positions;
        internal float[] Normals => _normals;

        internal SculptPreviewBuffers(CoreMesh initial, float[] positions, float[] normals, GradientBinding gradient, byte[]? colors, bool ownsInitial = true)
        {
            _ownsInitial = ownsInitial;
            _initial = initial; _positions = positions; _normals = normals; _gradient = gradient; _colors = colors;
            _dirty = new bool[positions.Length / 3];
            Buffers.Bounds = initial.BoundingBoxWorld;
        }

        internal void Queue(SculptPreviewUpdates updates)
        {
            if (_disposed) return;
            // The box only grows; a vertex that moves inward never shrinks it.
            var bounds = Buffers.Bounds;
            for (int i = 0; i < updates.Indices.Length; i++)
            {
                int id = updates.Indices[i];
                // A vertex edited again, in this batch or a later one, has its data overwritten
                // but is listed only once.
                if (!_dirty[id]) { _dirty[id] = true; _indices.Add(id); }
                // The source arrays are packed by batch position i, while the targets are
                // addressed by vertex id.
                for (int d = 0; d < 3; d++) { _positions[3 * id + d] = updates.Positions[3 * i + d]; _normals[3 * id + d] = updates.Normals[3 * i + d]; }
                bounds.Min.X = Math.Min(bounds.Min.X, _positions[3 * id]); bounds.Min.Y = Math.Min(bounds.Min.Y, _positions[3 * id + 1]); bounds.Min.Z = Math.Min(bounds.Min.Z, _positions[3 * id + 2]);
                bounds.Max.X = Math.Max(bounds.Max.X, _positions[3 * id]); bounds.Max.Y = Math.Max(bounds.Max.Y, _positions[3 * id + 1]); bounds.Max.Z = Math.Max(bounds.Max.Z, _positions[3 * id + 2]);
            }
            Buffers.Bounds = bounds;
        }

        internal void Flush()
        {
            if (_disposed) return;
            using var gl = new OpenGL.OpenGLStateScope(false);
            using var storage = new SculptStorageScope();
            if (_initial != null)
            {
                // Bounds is saved and restored so the box grown by Queue calls made before the
                // first flush survives the mesh upload.
                var bounds = Buffers.Bounds;
                Buffers.UploadCoreMesh(_initial, _gradient, _colors);
                Buffers.Bounds = bounds;
                // The freshly uploaded buffers are overwritten with the current arrays, which
                // already hold edits queued before this first flush.
                if (Buffers.VaoId != 0) { Upload(Buffers.VboVertices, _positions); Upload(Buffers.VboNormals, _normals); }
                if (_ownsInitial) _initial.Dispose();
                _initial = null;
            }
            // With nothing dirty, the call ends here and the upload counters stay unchanged.
            if (_indices.Count == 0) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A sparse record costs 28 bytes (seven floats) per vertex and a dense upload costs
            // positions.Length * 8 bytes (positions plus normals). For 10,000 vertices the dense
            // cost is 240,000 bytes, so 8,572 or more dirty vertices go dense. Once Error is set,
            // every later flush is dense.
            bool dense = ForceDenseUpload || _indices.Count * 28L >= _positions.Length * 8L || Error != null;
            if (!dense)
            {
                try
                {
                    if (_scatter == 0) _scatter = Compile();
                    if (_updates == 0) { OpenGL.GLWrapper.glGenBuffers(1, out uint[] buffer); _updates = buffer[0]; }
                    var data = new float[_indices.Count * 7];
                    for (int i = 0; i < _indices.Count; i++)
                    {
                        // The id's bit pattern is stored in a float slot so the shader reads it as
                        // a uint; each record is id, x, y, z, nx, ny, nz, matching the seven
                        // 4-byte members of the shader's Update struct.
                        int id = _indices[i]; data[7 * i] = BitConverter.Int32BitsToSingle(id);
                        Array.Copy(_positions, 3 * id, data, 7 * i + 1, 3); Array.Copy(_normals, 3 * id, data, 7 * i + 4, 3);
                    }
                    OpenGL.GLWrapper.glBindBuffer(Storage, _updates);
                    // Growth is to the larger of the need and double the old size: capacity 700
                    // with 800 floats needed becomes 1400. The storage is allocated empty and then
                    // filled by the Upload below.
                    if (_capacity < data.Length) { _capacity = Math.Max(data.Length, _capacity * 2); OpenGL.GLWrapper.glBufferData(Storage, (IntPtr)(_capacity * 4L), IntPtr.Zero, OpenGL.GLWrapper.GL_DYNAMIC_DRAW); }
                    Upload(_updates, data);
                    // Binding points 0, 1 and 2 match the Positions, Normals and Updates blocks
                    // declared in the shader.
                    OpenGL.GLWrapper.glBindBufferBase(Storage, 0, Buffers.VboVertices);
                    OpenGL.GLWrapper.glBindBufferBase(Storage, 1, Buffers.VboNormals);
                    OpenGL.GLWrapper.glBindBufferBase(Storage, 2, _updates);
                    OpenGL.GLWrapper.glUseProgram(_scatter);
                    OpenGL.GLWrapper.glUniform1i(OpenGL.GLWrapper.glGetUniformLocation(_scatter, "count"), _indices.Count);
                    // Rounds up to whole groups of 256: 300 updates dispatch 2 groups (512
                    // invocations), and the 212 extra invocations return on the count check.
                    OpenGL.GLWrapper.glDispatchCompute((uint)((_indices.Count + 255) / 256), 1, 1);
                    // Makes the shader's writes visible to later buffer updates and to vertex
                    // fetches when the mesh is drawn.
                    OpenGL.GLWrapper.glMemoryBarrier(OpenGL.GLWrapper.GL_SHADER_STORAGE_BARRIER_BIT | OpenGL.GLWrapper.GL_BUFFER_UPDATE_BARRIER_BIT | OpenGL.GLWrapper.GL_VERTEX_ATTRIB_ARRAY_BARRIER_BIT);
                    UploadedBytes += data.Length * 4L;
                }
                catch (Exception ex) { Error = ex.Message; dense = true; }
            }
            // Dense uploads are used both when chosen up front and when the sparse path has just
            // thrown.
            if (dense) { Upload(Buffers.VboVertices, _positions); Upload(Buffers.VboNormals, _normals); UploadedBytes += _positions.Length * 8L; }
            Buffers.MarkSculptGeometryChanged();
            // Only the listed ids are cleared, so the cost follows the batch size rather than the
            // mesh size.
            foreach (int id in _indices) _dirty[id] = false;
            _indices.Clear(); UploadCount++; LastUploadMilliseconds = sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Writes from offset 0 through the storage target; the buffer must already hold at least
        /// data.Length * 4 bytes.
        /// </summary>
        private static unsafe void Upload(uint buffer, float[] data)
        {
            OpenGL.GLWrapper.glBindBuffer(Storage, buffer);
            fixed (float* pointer = data) OpenGL.GLWrapper.glBufferSubData(Storage, IntPtr.Zero, (IntPtr)(data.Length * 4L), (IntPtr)pointer);
        }

        /// <summary>
        /// Each shader invocation copies one update record into the position and normal arrays at
        /// index 3 * id. A link failure throws with the program log and deletes the program. The
        /// shader object is deleted in every case once it has been attached.
        /// </summary>
        private static uint Compile()
        {
            uint program = OpenGL.GLWrapper.glCreateProgram(), shader = OpenGL.GLWrapper.glCreateShader(OpenGL.GLWrapper.GL_COMPUTE_SHADER);
            try
            {
                // The second array gives the length of the single source string.
                OpenGL.GLWrapper.glShaderSource(shader, 1, new[]{"#version 430\r\n" +
                    "layout(local_size_x=256) in;\r\nlayout(std430,binding=0) buffer Positions { float p[]; };\r\nlayout(std430,binding=1) buffer Normals { float n[]; };\r\n" +
                    "struct Update { uint id; float x,y,z,nx,ny,nz; };\r\nlayout(std430,binding=2) readonly buffer Updates { Update u[]; };\r\nuniform int count;\r\n" +
                    "void main(){uint i=gl_GlobalInvocationID.x;if(i>=uint(count))return;\r\n    uint v=3*u[i].id;p[v]=u[i].x;p[v+1]=u[i].y;p[v+2]=u[i].z;\r\n    n[v]=u[i].nx;n[v+1]=u[i].ny;n[v+2]=u[i].nz;}"}, new[]{("#version 430\r\n" +
                    "layout(local_size_x=256) in;\r\nlayout(std430,binding=0) buffer Positions { float p[]; };\r\nlayout(std430,binding=1) buffer Normals { float n[]; };\r\n" +
                    "struct Update { uint id; float x,y,z,nx,ny,nz; };\r\nlayout(std430,binding=2) readonly buffer Updates { Update u[]; };\r\nuniform int count;\r\n" +
                    "void main(){uint i=gl_GlobalInvocationID.x;if(i>=uint(count))return;\r\n    uint v=3*u[i].id;p[v]=u[i].x;p[v+1]=u[i].y;p[v+2]=u[i].z;\r\n    n[v]=u[i].nx;n[v+1]=u[i].ny;n[v+2]=u[i].nz;}").Length});
                OpenGL.GLWrapper.glCompileShader(shader);
                OpenGL.GLWrapper.glAttachShader(program, shader); OpenGL.GLWrapper.glLinkProgram(program);
                OpenGL.GLWrapper.glGetProgramiv(program, OpenGL.GLWrapper.GL_LINK_STATUS, out int ok);
                if (ok == 0)
                {
                    var log = new System.Text.StringBuilder(4096);
                    OpenGL.GLWrapper.glGetProgramInfoLog(program, log.Capacity, out _, log);
                    throw new InvalidOperationException(log.ToString());
                }
                return program;
            }
            catch { OpenGL.GLWrapper.glDeleteProgram(program); throw; }
            finally { OpenGL.GLWrapper.glDeleteShader(shader); }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the disposed flag also makes later Queue and Flush calls
            // return at once.
            if (_disposed) return; _disposed = true;
            if (_ownsInitial) _initial?.Dispose(); _initial = null;
            Buffers.CleanupMeshBuffers();
            // The program and the updates buffer are handed to GLResourceManager queues instead of
            // being deleted here.
            if (_scatter != 0) GLResourceManager.ProgramsToDelete.Enqueue(_scatter);
            if (_updates != 0) GLResourceManager.BuffersToDelete.Enqueue(_updates);
        }
    }

    /// <summary>Restores every mutable SSBO/VAO/SSBO-range binding used during kernel scatter.</summary>
    internal sealed class SculptStorageScope : IDisposable
    {
        /// <summary>
        /// The generic storage binding, array-buffer binding and VAO, captured when the scope is
        /// created.
        /// </summary>
        private readonly int _generic, _array, _vao;
        /// <summary>
        /// Indexed storage bindings for slots 0 to 2, the slots Flush binds.
        /// </summary>
        private readonly int[] _buffers = new int[3];
        private readonly long[] _starts = new long[3], _sizes = new long[3];
        internal SculptStorageScope()
        {
            OpenGL.GLWrapper.glGetIntegerv(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER_BINDING, out _generic);
            OpenGL.GLWrapper.glGetIntegerv(OpenGL.GLWrapper.GL_ARRAY_BUFFER_BINDING, out _array);
            OpenGL.GLWrapper.glGetIntegerv(OpenGL.GLWrapper.GL_VERTEX_ARRAY_BINDING, out _vao);
            for (uint i = 0; i < 3; i++)
            {
                OpenGL.GLWrapper.glGetIntegeri_v(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER_BINDING, i, out _buffers[i]);
                OpenGL.GLWrapper.glGetInteger64i_v(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER_START, i, out _starts[i]);
                OpenGL.GLWrapper.glGetInteger64i_v(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER_SIZE, i, out _sizes[i]);
            }
        }
        public void Dispose()
        {
            // A ranged binding with a positive size is restored as a range; anything else,
            // including no buffer, is restored with a whole-buffer bind.
            for (uint i = 0; i < 3; i++)
                if (_buffers[i] != 0 && _sizes[i] > 0) OpenGL.GLWrapper.glBindBufferRange(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER, i, (uint)_buffers[i], (IntPtr)_starts[i], (IntPtr)_sizes[i]);
                else OpenGL.GLWrapper.glBindBufferBase(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER, i, (uint)_buffers[i]);
            // The generic binding is restored after the indexed ones because glBindBufferRange and
            // glBindBufferBase also set the generic binding point.
            OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_SHADER_STORAGE_BUFFER, (uint)_generic);
            OpenGL.GLWrapper.glBindVertexArray((uint)_vao); OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, (uint)_array);
        }
    }
}
