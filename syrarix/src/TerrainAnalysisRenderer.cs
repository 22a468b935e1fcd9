/*
 * Colours a terrain mesh by elevation or by per-triangle slope, using OpenGL shaders. Draw first
 * saves the shader-storage bindings and ensures the display program exists. In slope mode it also
 * ensures the compute program exists and refreshes the mesh's slope buffer only when its geometry
 * version has changed. Each terrain's gradient stops are uploaded once per Settings instance. The
 * fragment shader then reads slopes at binding 2 and stops at binding 3. Any exception is stored
 * in Error, and Draw returns false on every later call.
 */
using syrarix.Data;
using OpenGL;
using Rhino;
using static OpenGL.GLWrapper;
namespace syrarix;

sealed class TerrainAnalysisRenderer : IDisposable
{
    /// <summary>
    /// Buffer target used for every storage upload and binding, plus the query that reads back the
    /// currently bound buffer so StorageScope can restore it.
    /// </summary>
    const uint Storage = 0x90D2, StorageBinding = 0x90D3;
    const string VertexShader=
        "#version 430 compatibility\r\n"+
        "out float elevation;\r\n"+
        "void main() {\r\n"+
        "    elevation=gl_Vertex.z;\r\n"+
        "    gl_ClipVertex=gl_ModelViewMatrix*gl_Vertex;\r\n"+
        "    gl_Position=gl_ModelViewProjectionMatrix*gl_Vertex;\r\n"+
        "}";
    /// <summary>
    /// Stops are searched with an upper-bound binary search. A value below the first stop takes
    /// that stop's colour. Stepped gradients use the colour of the lower stop in each band. Invalid
    /// slopes are drawn mid-grey, and values outside the filter range are blended 80% toward a
    /// lighter grey.
    /// </summary>
    const string FragmentShader=
        "#version 430 compatibility\r\n"+
        "in float elevation;\r\n"+
        "layout(std430,binding=2) readonly buffer Slopes { float slopes[]; };\r\n"+
        "// RGB plus normalized position; exact stop boundaries, no sampled LUT approximation.\r\n"+
        "layout(std430,binding=3) readonly buffer Palette { vec4 stops[]; };\r\n"+
        "uniform int slopeMode, stepped;\r\n"+
        "uniform vec2 valueRange, filterRange;\r\n"+
        "vec3 sampleGradient(float t) {\r\n"+
        "    int count=stops.length();\r\n"+
        "    if(count==1 || t<stops[0].w) return stops[0].rgb;\r\n"+
        "    int low=0, high=count;\r\n"+
        "    while(low<high) {\r\n"+
        "        int mid=low+(high-low)/2;\r\n"+
        "        if(stops[mid].w<=t) low=mid+1; else high=mid;\r\n"+
        "    }\r\n"+
        "    int i=max(0,low-1);\r\n"+
        "    // A stepped gradient's last stop closes the preceding band.\r\n"+
        "    if(stepped!=0) return stops[min(i,count-2)].rgb;\r\n"+
        "    if(i==count-1) return stops[i].rgb;\r\n"+
        "    float width=stops[i+1].w-stops[i].w;\r\n"+
        "    return mix(stops[i].rgb,stops[i+1].rgb,width>0.0 ? clamp((t-stops[i].w)/width,0.0,1.0) : 0.0);\r\n"+
        "}\r\n"+
        "void main() {\r\n"+
        "    float value=slopeMode!=0 ? slopes[gl_PrimitiveID] : elevation;\r\n"+
        "    if(isnan(value) || isinf(value) || (slopeMode!=0 && value<0.0)) {\r\n"+
        "        gl_FragColor=vec4(.55,.55,.55,1); return;\r\n"+
        "    }\r\n"+
        "    float t=valueRange.y>valueRange.x ? clamp((value-valueRange.x)/(valueRange.y-valueRange.x),0.0,1.0) : 0.0;\r\n"+
        "    // Float mesh coordinates can put nominal boundary faces ~0.00007 degrees\r\n"+
        "    // below their class (saved slope.3dm). Bias only band selection by 0.0001°;\r\n"+
        "    // keep measured slopes, filtering and continuous elevation unchanged.\r\n"+
        "    float classT=t;\r\n"+
        "    if(slopeMode!=0 && stepped!=0 && valueRange.y>valueRange.x)\r\n"+
        "        classT=clamp(t+0.0001/(valueRange.y-valueRange.x),0.0,1.0);\r\n"+
        "    vec3 color=sampleGradient(classT);\r\n"+
        "    if(t<filterRange.x || t>filterRange.y) color=mix(color,vec3(.65),.8);\r\n"+
        "    gl_FragColor=vec4(color,1);\r\n"+
        "}";
    /// <summary>
    /// Each invocation writes the angle of one triangle's normal from vertical in degrees, so a
    /// flat face is 0 and a vertical face is 90. Using abs(z) makes face winding irrelevant. The
    /// normal is divided by its largest component before narrowing to float, so very large or tiny
    /// cross products stay representable.
    /// </summary>
    const string SlopeShader=
        "#version 430\r\n"+
        "layout(local_size_x=128) in;\r\n"+
        "layout(std430,binding=0) readonly buffer Positions { float xyz[]; };\r\n"+
        "layout(std430,binding=1) readonly buffer Faces { uint indices[]; };\r\n"+
        "layout(std430,binding=2) writeonly buffer Slopes { float slopes[]; };\r\n"+
        "uniform int faceCount, faceBase;\r\n"+
        "dvec3 position(uint i) { return dvec3(xyz[i*3u],xyz[i*3u+1u],xyz[i*3u+2u]); }\r\n"+
        "void main() {\r\n"+
        "    uint face=uint(faceBase)+gl_GlobalInvocationID.x;\r\n"+
        "    if(face>=uint(faceCount)) return;\r\n"+
        "    slopes[face]=-1.0; // Degenerate/non-finite faces have no defined slope.\r\n"+
        "    uvec3 ids=uvec3(indices[face*3u],indices[face*3u+1u],indices[face*3u+2u]);\r\n"+
        "    if(any(greaterThanEqual(ids,uvec3(uint(xyz.length())/3u)))) return;\r\n"+
        "    dvec3 a=position(ids.x), b=position(ids.y), c=position(ids.z);\r\n"+
        "    if(any(isnan(a)) || any(isinf(a)) || any(isnan(b)) || any(isinf(b)) || any(isnan(c)) || any(isinf(c))) return;\r\n"+
        "    dvec3 n=cross(b-a,c-a);\r\n"+
        "    double scale=max(abs(n.x),max(abs(n.y),abs(n.z)));\r\n"+
        "    if(!(scale>0.0)) return;\r\n"+
        "    vec3 scaled=vec3(n/scale);\r\n"+
        "    slopes[face]=degrees(atan(length(scaled.xy),abs(scaled.z)));\r\n"+
        "}";
    /// <summary>
    /// Per-terrain uploaded gradient, keyed by terrain id and released through RemoveTerrain or
    /// Dispose.
    /// </summary>
    readonly Dictionary<Guid, Palette> _palettes=new();
    Program? _slopes,_display;
    /// <summary>
    /// Queried lazily on the first Draw and reused as the byte limit for both palette and mesh
    /// buffers.
    /// </summary>
    int _maximumStorageBytes;
    /// <summary>
    /// Incremented once per completed slope rebuild, not once per draw.
    /// </summary>
    internal long SlopeBuildCount{get;private set;}
    /// <summary>
    /// Once set, Draw stops rendering for the life of this renderer.
    /// </summary>
    internal string? Error{get;private set;}
    internal sealed class Settings
    {
        internal readonly bool Slope,Stepped;
        internal readonly float[] Stops;
        internal readonly float Min,Max,FilterMin,FilterMax;
        /// <summary>
        /// Stops are flattened to four floats each, in ascending position: RGB scaled to 0..1 and
        /// position clamped to 0..1. For example, two stops give eight floats. Stops with
        /// non-finite positions are dropped. If none remain, a single light-grey stop is used.
        /// </summary>
        internal Settings(TerrainAnalysisMode mode,GradientBinding gradient)
        {
            Slope=mode==TerrainAnalysisMode.Slope;Stepped=gradient.Stepped;
            Stops=gradient.Stops.Where(s=>float.IsFinite(s.Position)).OrderBy(s=>s.Position)
                .SelectMany(s=>new[]{s.Color.R/255f,s.Color.G/255f,s.Color.B/255f,Math.Clamp(s.Position,0,1)}).ToArray();
            if(Stops.Length==0)Stops=[.85f,.85f,.85f,0];
            // Non-finite bounds fall back to 0 and 90. In slope mode, Min is clamped to 0..90 and
            // Max to Min..90, so the range is never inverted.
            Min=Finite(gradient.MinValue.CurrentValue,0);Max=Finite(gradient.MaxValue.CurrentValue,90);
            if(Slope){Min=Math.Clamp(Min,0,90);Max=Math.Clamp(Max,Min,90);}
            // Filter bounds are normalized 0..1 positions compared with t in the fragment shader,
            // and FilterMax is kept at or above FilterMin.
            FilterMin=Math.Clamp(Finite(gradient.FilterStart.CurrentValue,0),0,1);
            FilterMax=Math.Clamp(Finite(gradient.FilterEnd.CurrentValue,1),FilterMin,1);
        }
        static float Finite(double value,float fallback)=>float.IsFinite((float)value)?(float)value:fallback;
    }
    /// <summary>
    /// Returns true only when the triangles were drawn. Elevation mode uses the caller's
    /// elevationRange as valueRange, and slope mode uses the Settings bounds. The caller must have
    /// the mesh's vertex array and index buffer bound, because glDrawElements reads indices from
    /// offset zero.
    /// </summary>
    internal unsafe bool Draw(Guid terrain,TerrainMeshBuffers mesh,Settings settings,(float Min,float Max) elevationRange)
    {
        if(Error!=null||mesh.IndexCount==0)return false;
        try
        {
            // Disposed when the try block exits, so the caller's storage bindings are restored
            // even when an exception is thrown.
            using var storage=new StorageScope();
            if(_maximumStorageBytes==0)glGetIntegerv(0x90DE,out _maximumStorageBytes);
            // The palette needs four bytes per float, so a palette of n stops needs 16n bytes.
            if(_maximumStorageBytes<=0||settings.Stops.Length*4L>_maximumStorageBytes)throw new InvalidOperationException("The analysis palette exceeds this GPU's storage buffer limit.");
            _display??=new(VertexShader,FragmentShader);
            if(settings.Slope)
            {
                _slopes??=new(null,null,SlopeShader);
                EnsureSlopes(mesh);
            }
            if(!_palettes.TryGetValue(terrain,out var palette))_palettes[terrain]=palette=new();
            // Matched by reference. A new Settings object with identical contents still triggers a
            // re-upload, and a reused object skips the upload.
            if(!ReferenceEquals(palette.Settings,settings))
            {
                if(palette.Buffer==0){glGenBuffers(1,out var buffers);palette.Buffer=buffers[0];}
                glBindBuffer(Storage,palette.Buffer);
                fixed(float*p=settings.Stops)glBufferData(Storage,settings.Stops.Length*4,(IntPtr)p,GLWrapper.GL_DYNAMIC_DRAW);
                CheckAllocation("gradient");
                palette.Settings=settings;
            }
            glBindBufferBase(Storage,2,mesh.SlopeBuffer);
            glBindBufferBase(Storage,3,palette.Buffer);
            glUseProgram(_display.Id);
            glUniform1i(_display["slopeMode"],settings.Slope?1:0);
            glUniform1i(_display["stepped"],settings.Stepped?1:0);
            glUniform2f(_display["valueRange"],settings.Slope?settings.Min:elevationRange.Min,
                settings.Slope?settings.Max:elevationRange.Max);
            glUniform2f(_display["filterRange"],settings.FilterMin,settings.FilterMax);
            glPolygonMode(GLWrapper.GL_FRONT_AND_BACK,GLWrapper.GL_FILL);
            glDrawElements(GLWrapper.GL_TRIANGLES,mesh.IndexCount,GLWrapper.GL_UNSIGNED_INT,IntPtr.Zero);
            return true;
        }
        catch(Exception e)
        {
            Error=e.Message;RhinoApp.WriteLine("syrarix: terrain analysis unavailable: "+Error);return false;
        }
        finally{glUseProgram(0);}
    }
    /// <summary>
    /// Skips the rebuild when a slope buffer exists and its recorded version matches the mesh's
    /// contour geometry version. The buffer is allocated once per mesh, at one float per face.
    /// </summary>
    void EnsureSlopes(TerrainMeshBuffers mesh)
    {
        if(mesh.SlopeBuffer!=0&&mesh.SlopeGeometryVersion==mesh.ContourGeometryVersion)return;
        var faceCount=mesh.IndexCount/3;
        // Vertices are read as three floats each and indices as one uint each, and both are
        // checked against the queried storage limit.
        if(mesh.VertexCount*3L*4>_maximumStorageBytes||mesh.IndexCount*4L>_maximumStorageBytes)
            throw new InvalidOperationException("This terrain exceeds the GPU's analysis storage buffer limit.");
        if(mesh.SlopeBuffer==0)
        {
            glGenBuffers(1,out var buffer);mesh.SlopeBuffer=buffer[0];
            glBindBuffer(Storage,mesh.SlopeBuffer);
            glBufferData(Storage,(IntPtr)(faceCount*4L),IntPtr.Zero,GLWrapper.GL_DYNAMIC_DRAW);
            CheckAllocation("triangle slopes");
        }
        // Orders earlier shader-storage writes before the compute pass reads the vertex and index
        // buffers.
        glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
        glBindBufferBase(Storage,0,mesh.VboVertices);
        glBindBufferBase(Storage,1,mesh.Ibo);
        glBindBufferBase(Storage,2,mesh.SlopeBuffer);
        glUseProgram(_slopes!.Id);
        glUniform1i(_slopes["faceCount"],faceCount);
        // Faces are dispatched in chunks of 65535 groups of 128, which is 8,388,480 faces per
        // chunk. For 10,000,000 faces there are two chunks: 65535 groups, then (1,611,520+127)/128
        // = 12590 groups. The shader skips invocations at or beyond faceCount.
        const int facesPerDispatch=65535*128;
        for(int start=0;start<faceCount;start+=facesPerDispatch)
        {
            glUniform1i(_slopes["faceBase"],start);
            glDispatchCompute((uint)((Math.Min(faceCount-start,facesPerDispatch)+127)/128),1,1);
        }
        // Makes the computed slopes visible to the fragment shader's storage reads before the draw
        // call.
        glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
        mesh.SlopeGeometryVersion=mesh.ContourGeometryVersion;
        SlopeBuildCount++;
    }
    /// <summary>
    /// glGetError returns the earliest recorded error, so an error left by earlier GL calls is also
    /// reported here as an allocation failure.
    /// </summary>
    static void CheckAllocation(string name)
    {
        var error=glGetError();
        if(error!=0)throw new InvalidOperationException($"Could not allocate terrain {name} (OpenGL 0x{error:X}).");
    }
    /// <summary>
    /// A terrain without a palette is ignored, so repeated removal is harmless.
    /// </summary>
    internal void RemoveTerrain(Guid terrain){if(_palettes.Remove(terrain,out var palette))palette.Dispose();}
    public void Dispose(){_slopes?.Dispose();_display?.Dispose();foreach(var p in _palettes.Values)p.Dispose();_palettes.Clear();}
    sealed class Palette:IDisposable
    {
        internal uint Buffer;
        internal Settings? Settings;
        /// <summary>
        /// Deletion is queued rather than performed directly.
        /// </summary>
        public void Dispose(){if(Buffer!=0)GLResourceManager.BuffersToDelete.Enqueue(Buffer);}
    }
    sealed class Program:IDisposable
    {
        internal readonly uint Id;
        readonly Dictionary<string,int> _uniforms=new();
        /// <summary>
        /// Locations are looked up once per name and cached, including the -1 that OpenGL returns
        /// for a missing or inactive uniform.
        /// </summary>
        internal int this[string name]=>_uniforms.TryGetValue(name,out var v)?v:_uniforms[name]=glGetUniformLocation(Id,name);
        /// <summary>
        /// Null sources are skipped, so the display program links only vertex and fragment stages
        /// and the slope program links only a compute stage. If linking fails, the program is
        /// deleted and the exception carries the link log. Shader objects are always deleted after
        /// linking, since the program keeps what it needs.
        /// </summary>
        internal Program(string? vertex,string? fragment,string? compute=null)
        {
            Id=glCreateProgram();var shaders=new List<uint>();
            try
            {
                Compile(GLWrapper.GL_VERTEX_SHADER,vertex,shaders);Compile(GLWrapper.GL_FRAGMENT_SHADER,fragment,shaders);
                Compile(GLWrapper.GL_COMPUTE_SHADER,compute,shaders);
                glLinkProgram(Id);glGetProgramiv(Id,GLWrapper.GL_LINK_STATUS,out var ok);
                if(ok==0){var log=new System.Text.StringBuilder(8192);glGetProgramInfoLog(Id,log.Capacity,out _,log);throw new InvalidOperationException("Terrain analysis shader: "+log);}
            }
            catch{glDeleteProgram(Id);throw;}
            finally{foreach(var s in shaders)glDeleteShader(s);}
        }
        void Compile(uint kind,string? source,List<uint> shaders)
        {
            if(source==null)return;
            var shader=glCreateShader(kind);shaders.Add(shader);glShaderSource(shader,1,[source],[source.Length]);
            glCompileShader(shader);glAttachShader(Id,shader);
        }
        public void Dispose()=>GLResourceManager.ProgramsToDelete.Enqueue(Id);
    }
    sealed class StorageScope:IDisposable
    {
        /// <summary>
        /// Holds the generic storage binding and the buffer, offset and size of indexed bindings 0
        /// to 3, which are the slots this renderer overwrites.
        /// </summary>
        readonly int _buffer;readonly int[] _bindings=new int[4];readonly long[] _offsets=new long[4],_sizes=new long[4];
        internal StorageScope()
        {
            glGetIntegerv(StorageBinding,out _buffer);
            for(uint i=0;i<4;i++)
            {
                glGetIntegeri_v(StorageBinding,i,out _bindings[i]);
                if(_bindings[i]!=0){glGetInteger64i_v(GL_SHADER_STORAGE_BUFFER_START,i,out _offsets[i]);glGetInteger64i_v(GL_SHADER_STORAGE_BUFFER_SIZE,i,out _sizes[i]);}
            }
        }
        public void Dispose()
        {
            for(uint i=0;i<4;i++)
            {
                // Bindings that had a range are restored as that range, and all others are rebound
                // whole. A slot that was empty gets buffer 0, which unbinds it.
                if(_bindings[i]!=0&&_sizes[i]>0)glBindBufferRange(Storage,i,(uint)_bindings[i],(IntPtr)_offsets[i],(IntPtr)_sizes[i]);
                else glBindBufferBase(Storage,i,(uint)_bindings[i]);
            }
            glBindBuffer(Storage,(uint)_buffer);
        }
    }
}
