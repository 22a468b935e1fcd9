/*
 * Loads OpenGL function pointers at run time and exposes them as static delegate fields, alongside
 * the GL enum constants that callers pass to them. Initialize picks a platform loader once and
 * then walks every static delegate field of GLWrapper by reflection. For each field it asks the
 * loader's generic GetProc for that delegate type, leaving fields that are already bound
 * untouched, so a repeated call only fills gaps. The Has and Ensure members turn groups of fields
 * into capability checks, and Ensure reruns Initialize when a group is still incomplete. A few
 * entry points are private and are reached through public wrappers that allocate output arrays,
 * convert bool to a GL boolean byte, or turn a returned char pointer into a string.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using OpenGL.PlatformGL;

namespace OpenGL
{
    /// <summary>
    /// The plug-in's OpenGL binding: the GL enum values it uses and one delegate per GL entry
    /// point, bound by Initialize through the platform's IPlatformGetProc (each delegate type's
    /// name less its "Proc" suffix names the GL function). Without a platform binding (neither
    /// Windows nor macOS) nothing is bound and IsAvailable stays false, so the draw paths skip
    /// their GL work.
    /// </summary>
    public static class GLWrapper
    {
        /// <summary>
        /// GL enum values passed as the uint or int arguments of the delegates below; callers cast
        /// them, because the constants are int while most delegate parameters are uint.
        /// </summary>
        public const int GL_ACTIVE_TEXTURE = 0x84E0;
        public const int GL_ALPHA = 0x1906;
        public const int GL_ALPHA_TEST = 0x0BC0;
        public const int GL_ALWAYS = 0x0207;
        public const int GL_ARRAY_BUFFER = 0x8892;
        public const int GL_ARRAY_BUFFER_BINDING = 0x8894;
        public const int GL_BACK = 0x0405;
        public const int GL_BGR = 0x80E0;
        public const int GL_BGRA = 0x80E1;
        public const int GL_BLEND = 0x0BE2;
        public const int GL_BLEND_DST_ALPHA = 0x80CA;
        public const int GL_BLEND_DST_RGB = 0x80C8;
        public const int GL_BLEND_SRC_ALPHA = 0x80CB;
        public const int GL_BLEND_SRC_RGB = 0x80C9;
        public const int GL_BLUE = 0x1905;
        public const int GL_BUFFER_UPDATE_BARRIER_BIT = 0x00000200;
        public const int GL_CLAMP = 0x2900;
        public const int GL_CLAMP_TO_EDGE = 0x812F;
        public const int GL_CLIP_PLANE0 = 0x3000;
        public const int GL_CLIP_PLANE1 = 0x3001;
        public const int GL_COLOR_ARRAY = 0x8076;
        public const int GL_COLOR_WRITEMASK = 0x0C23;
        public const int GL_COMPILE_STATUS = 0x8B81;
        public const int GL_COMPLETION_STATUS_ARB = 0x91B1;
        public const int GL_COMPUTE_SHADER = 0x91B9;
        public const int GL_CULL_FACE = 0x0B44;
        public const int GL_CULL_FACE_MODE = 0x0B45;
        public const int GL_CURRENT_COLOR = 0x0B00;
        public const int GL_CURRENT_PROGRAM = 0x8B8D;
        public const int GL_DEPTH_FUNC = 0x0B74;
        public const int GL_DEPTH_TEST = 0x0B71;
        public const int GL_DEPTH_WRITEMASK = 0x0B72;
        public const int GL_DST_COLOR = 0x0306;
        public const int GL_DYNAMIC_DRAW = 0x88E8;
        public const int GL_ELEMENT_ARRAY_BUFFER = 0x8893;
        public const int GL_EQUAL = 0x0202;
        public const int GL_EXTENSIONS = 0x1F03;
        public const int GL_FILL = 0x1B02;
        public const int GL_FLOAT = 0x1406;
        public const int GL_FRAGMENT_SHADER = 0x8B30;
        public const int GL_FRONT = 0x0404;
        public const int GL_FRONT_AND_BACK = 0x0408;
        public const int GL_GEOMETRY_SHADER = 0x8DD9;
        public const int GL_GREATER = 0x0204;
        public const int GL_KEEP = 0x1E00;
        public const int GL_LEQUAL = 0x0203;
        public const int GL_LIGHTING = 0x0B50;
        public const int GL_LINE = 0x1B01;
        public const int GL_LINEAR = 0x2601;
        public const int GL_LINEAR_MIPMAP_LINEAR = 0x2703;
        public const int GL_LINES = 0x0001;
        public const int GL_LINE_LOOP = 0x0002;
        public const int GL_LINE_SMOOTH = 0x0B20;
        public const int GL_LINE_SMOOTH_HINT = 0x0C52;
        public const int GL_LINE_WIDTH = 0x0B21;
        public const int GL_LINK_STATUS = 0x8B82;
        public const int GL_MATRIX_MODE = 0x0BA0;
        public const int GL_MAX_CLIP_PLANES = 0x0D32;
        public const int GL_MODELVIEW = 0x1700;
        public const int GL_MODELVIEW_MATRIX = 0x0BA6;
        public const int GL_MODULATE = 0x2100;
        public const int GL_NEAREST = 0x2600;
        public const int GL_NICEST = 0x1102;
        public const int GL_NORMAL_ARRAY = 0x8075;
        public const int GL_OBJECT_LINEAR = 0x2401;
        public const int GL_OBJECT_PLANE = 0x2501;
        public const int GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        /// <summary>
        /// GL_POINTS is zero, so a draw call made with a default-valued mode argument draws points.
        /// </summary>
        public const int GL_POINTS = 0x0000;
        public const int GL_POINT_SIZE = 0x0B11;
        public const int GL_POINT_SPRITE = 0x8861;
        public const int GL_POLYGON_MODE = 0x0B40;
        public const int GL_POLYGON_OFFSET_FACTOR = 0x8038;
        public const int GL_POLYGON_OFFSET_FILL = 0x8037;
        public const int GL_POLYGON_OFFSET_UNITS = 0x2A00;
        /// <summary>
        /// Shares its value with GL_VERTEX_PROGRAM_POINT_SIZE further down, so enabling either name
        /// toggles the same capability.
        /// </summary>
        public const int GL_PROGRAM_POINT_SIZE = 0x8642;
        public const int GL_PROJECTION = 0x1701;
        public const int GL_PROJECTION_MATRIX = 0x0BA7;
        public const int GL_QUADS = 0x0007;
        public const int GL_QUERY_RESULT = 0x8866;
        public const int GL_R32F = 0x822E;
        public const int GL_R32UI = 0x8236;
        public const int GL_RED = 0x1903;
        public const int GL_RED_INTEGER = 0x8D94;
        public const int GL_REPEAT = 0x2901;
        public const int GL_REPLACE = 0x1E01;
        public const int GL_RGB = 0x1907;
        public const int GL_RGBA = 0x1908;
        public const int GL_RGBA32F = 0x8814;
        public const int GL_RGBA8 = 0x8058;
        public const int GL_S = 0x2000;
        public const int GL_SHADER_STORAGE_BARRIER_BIT = 0x00002000;
        public const int GL_SHADER_STORAGE_BUFFER = 0x90D2;
        public const int GL_SHADER_STORAGE_BUFFER_BINDING = 0x90D3;
        public const int GL_SHADER_STORAGE_BUFFER_SIZE = 0x90D5;
        public const int GL_SHADER_STORAGE_BUFFER_START = 0x90D4;
        public const int GL_SRC_ALPHA = 0x0302;
        public const int GL_STATIC_DRAW = 0x88E4;
        public const int GL_STREAM_DRAW = 0x88E0;
        public const int GL_STENCIL_BUFFER_BIT = 0x00000400;
        public const int GL_STENCIL_TEST = 0x0B90;
        public const int GL_T = 0x2001;
        public const int GL_TEXTURE = 0x1702;
        public const int GL_TEXTURE0 = 0x84C0;
        public const int GL_TEXTURE3 = 0x84C3;
        public const int GL_TEXTURE_2D = 0x0DE1;
        public const int GL_TEXTURE_BINDING_2D = 0x8069;
        public const int GL_TEXTURE_COORD_ARRAY = 0x8078;
        public const int GL_TEXTURE_ENV = 0x2300;
        public const int GL_TEXTURE_ENV_MODE = 0x2200;
        public const int GL_TEXTURE_GEN_MODE = 0x2500;
        public const int GL_TEXTURE_GEN_S = 0x0C60;
        public const int GL_TEXTURE_GEN_T = 0x0C61;
        public const int GL_TEXTURE_MAG_FILTER = 0x2800;
        public const int GL_TEXTURE_MIN_FILTER = 0x2801;
        public const int GL_TEXTURE_SWIZZLE_B = 0x8E44;
        public const int GL_TEXTURE_SWIZZLE_R = 0x8E42;
        public const int GL_TEXTURE_WRAP_S = 0x2802;
        public const int GL_TEXTURE_WRAP_T = 0x2803;
        public const int GL_TIME_ELAPSED = 0x88BF;
        public const int GL_TRIANGLES = 0x0004;
        public const int GL_TRIANGLE_STRIP = 0x0005;
        /// <summary>
        /// GL_TRUE is 1, the value GL status queries such as GL_COMPILE_STATUS and GL_LINK_STATUS
        /// report on success.
        /// </summary>
        public const int GL_TRUE = 1;
        public const int GL_UNSIGNED_BYTE = 0x1401;
        public const int GL_UNSIGNED_INT = 0x1405;
        public const int GL_VERTEX_ARRAY = 0x8074;
        public const int GL_VERTEX_ARRAY_BINDING = 0x85B5;
        public const int GL_VERTEX_ATTRIB_ARRAY_BARRIER_BIT = 0x00000001;
        public const int GL_VERTEX_PROGRAM_POINT_SIZE = 0x8642;
        public const int GL_VERTEX_SHADER = 0x8B31;
        public const int GL_VIEWPORT = 0x0BA2;
        /// <summary>
        /// GL_ZERO serves as a blend factor and a stencil operation; numerically it is the same
        /// zero that glGetError returns when no error is pending.
        /// </summary>
        public const int GL_ZERO = 0;

        /// <summary>
        /// Each public delegate field below is null until Initialize binds it, and invoking a null
        /// one throws NullReferenceException, so callers gate their calls on IsAvailable or the
        /// matching Has/Ensure check. Private fields prefixed with an underscore are bound by the
        /// same reflection loop but reached only through the wrapper methods at the end of the
        /// class.
        /// </summary>
        public delegate void glActiveTextureProc(uint texture);
        public static glActiveTextureProc glActiveTexture;
        public delegate void glAlphaFuncProc(uint func, float reference);
        public static glAlphaFuncProc glAlphaFunc;
        public delegate void glAttachShaderProc(uint program, uint shader);
        public static glAttachShaderProc glAttachShader;
        public delegate void glBeginProc(uint mode);
        public static glBeginProc glBegin;
        public delegate void glBeginQueryProc(uint target, uint id);
        public static glBeginQueryProc glBeginQuery;
        public delegate void glBindBufferProc(uint target, uint buffer);
        public static glBindBufferProc glBindBuffer;
        public delegate void glBindBufferBaseProc(uint target, uint index, uint buffer);
        public static glBindBufferBaseProc glBindBufferBase;
        /// <summary>
        /// Offsets and sizes are IntPtr so they stay pointer-sized on both 32- and 64-bit
        /// processes, matching GL's intptr and sizeiptr types.
        /// </summary>
        public delegate void glBindBufferRangeProc(uint target, uint index, uint buffer, IntPtr offset, IntPtr size);
        public static glBindBufferRangeProc glBindBufferRange;
        public delegate void glBindTextureProc(uint target, uint texture);
        public static glBindTextureProc glBindTexture;
        public delegate void glBindVertexArrayProc(uint array);
        public static glBindVertexArrayProc glBindVertexArray;
        public delegate void glBlendFuncProc(uint sfactor, uint dfactor);
        public static glBlendFuncProc glBlendFunc;
        public delegate void glBlendFuncSeparateProc(uint srcRGB, uint dstRGB, uint srcAlpha, uint dstAlpha);
        public static glBlendFuncSeparateProc glBlendFuncSeparate;
        public delegate void glBufferDataProc(uint target, IntPtr size, IntPtr data, uint usage);
        public static glBufferDataProc glBufferData;
        public delegate void glBufferSubDataProc(uint target, IntPtr offset, IntPtr size, IntPtr data);
        public static glBufferSubDataProc glBufferSubData;
        public delegate void glClearProc(uint mask);
        public static glClearProc glClear;
        public delegate void glClearBufferDataProc(uint target, uint internalformat, uint format, uint type, IntPtr data);
        public static glClearBufferDataProc glClearBufferData;
        /// <summary>
        /// The equation array holds the four plane coefficients a, b, c, d; GL keeps the points
        /// where ax+by+cz+d is not negative.
        /// </summary>
        public delegate void glClipPlaneProc(uint plane, double[] equation);
        public static glClipPlaneProc glClipPlane;
        public delegate void glColor4fProc(float r, float g, float b, float a);
        public static glColor4fProc glColor4f;
        /// <summary>
        /// GL boolean arguments are marshalled as byte, so callers pass 1 or 0 rather than a C#
        /// bool.
        /// </summary>
        public delegate void glColorMaskProc(byte red, byte green, byte blue, byte alpha);
        public static glColorMaskProc glColorMask;
        public delegate void glColorPointerProc(int size, uint type, int stride, IntPtr pointer);
        public static glColorPointerProc glColorPointer;
        public delegate void glCompileShaderProc(uint shader);
        public static glCompileShaderProc glCompileShader;
        public delegate uint glCreateProgramProc();
        public static glCreateProgramProc glCreateProgram;
        public delegate uint glCreateShaderProc(uint type);
        public static glCreateShaderProc glCreateShader;
        public delegate void glCullFaceProc(uint mode);
        public static glCullFaceProc glCullFace;
        /// <summary>
        /// The delete entry points read n names from the array, so n must not exceed its length.
        /// </summary>
        public delegate void glDeleteBuffersProc(int n, uint[] buffers);
        public static glDeleteBuffersProc glDeleteBuffers;
        public delegate void glDeleteProgramProc(uint program);
        public static glDeleteProgramProc glDeleteProgram;
        public delegate void glDeleteQueriesProc(int n, uint[] ids);
        public static glDeleteQueriesProc glDeleteQueries;
        public delegate void glDeleteShaderProc(uint shader);
        public static glDeleteShaderProc glDeleteShader;
        public delegate void glDeleteTexturesProc(int n, uint[] textures);
        public static glDeleteTexturesProc glDeleteTextures;
        public delegate void glDeleteVertexArraysProc(int n, uint[] arrays);
        public static glDeleteVertexArraysProc glDeleteVertexArrays;
        public delegate void glDepthFuncProc(uint func);
        public static glDepthFuncProc glDepthFunc;
        public delegate void glDepthMaskProc(byte flag);
        public static glDepthMaskProc glDepthMask;
        public delegate void glDisableProc(uint cap);
        public static glDisableProc glDisable;
        public delegate void glDisableClientStateProc(uint array);
        public static glDisableClientStateProc glDisableClientState;
        public delegate void glDisableVertexAttribArrayProc(uint index);
        public static glDisableVertexAttribArrayProc glDisableVertexAttribArray;
        public delegate void glDispatchComputeProc(uint numGroupsX, uint numGroupsY, uint numGroupsZ);
        public static glDispatchComputeProc glDispatchCompute;
        public delegate void glDrawArraysProc(uint mode, int first, int count);
        public static glDrawArraysProc glDrawArrays;
        public delegate void glDrawElementsProc(uint mode, int count, uint type, IntPtr indices);
        public static glDrawElementsProc glDrawElements;
        public delegate void glDrawElementsInstancedProc(uint mode, int count, uint type, IntPtr indices, int instanceCount);
        public static glDrawElementsInstancedProc glDrawElementsInstanced;
        public delegate void glEnableProc(uint cap);
        public static glEnableProc glEnable;
        public delegate void glEnableClientStateProc(uint array);
        public static glEnableClientStateProc glEnableClientState;
        public delegate void glEnableVertexAttribArrayProc(uint index);
        public static glEnableVertexAttribArrayProc glEnableVertexAttribArray;
        public delegate void glEndProc();
        public static glEndProc glEnd;
        public delegate void glEndQueryProc(uint target);
        public static glEndQueryProc glEndQuery;
        public delegate void glFinishProc();
        public static glFinishProc glFinish;
        /// <summary>
        /// The generate entry points are private because GL writes into a caller-supplied array;
        /// the public wrappers below allocate that array and hand it back as an out parameter.
        /// </summary>
        private delegate void glGenBuffersProc(int n, uint[] buffers);
        private static glGenBuffersProc _glGenBuffers;
        private delegate void glGenQueriesProc(int n, uint[] ids);
        private static glGenQueriesProc _glGenQueries;
        public delegate void glGenTexturesProc(int n, uint[] textures);
        public static glGenTexturesProc glGenTextures;
        private delegate void glGenVertexArraysProc(int n, uint[] arrays);
        private static glGenVertexArraysProc _glGenVertexArrays;
        public delegate void glGenerateMipmapProc(uint target);
        public static glGenerateMipmapProc glGenerateMipmap;
        /// <summary>
        /// The name is marshalled as a null-terminated string; a result of -1 means the program has
        /// no active attribute by that name.
        /// </summary>
        public delegate int glGetAttribLocationProc(uint program, string name);
        public static glGetAttribLocationProc glGetAttribLocation;
        public delegate void glGetBufferSubDataProc(uint target, IntPtr offset, IntPtr size, IntPtr data);
        public static glGetBufferSubDataProc glGetBufferSubData;
        public delegate uint glGetErrorProc();
        public static glGetErrorProc glGetError;
        public delegate void glGetFloatvProc(uint pname, float[] data);
        public static glGetFloatvProc glGetFloatv;
        /// <summary>
        /// The indexed getters take the binding index next to the target, used for queries such as
        /// GL_SHADER_STORAGE_BUFFER_START per binding point.
        /// </summary>
        public delegate void glGetInteger64i_vProc(uint target, uint index, out long data);
        public static glGetInteger64i_vProc glGetInteger64i_v;
        public delegate void glGetIntegeri_vProc(uint target, uint index, out int data);
        public static glGetIntegeri_vProc glGetIntegeri_v;
        public delegate void glGetIntegervProc(uint pname, out int data);
        public static glGetIntegervProc glGetIntegerv;
        /// <summary>
        /// The native side writes up to bufSize characters into the StringBuilder, so its capacity
        /// must be at least bufSize; length receives the count actually written.
        /// </summary>
        public delegate void glGetProgramInfoLogProc(uint program, int bufSize, out int length, StringBuilder infoLog);
        public static glGetProgramInfoLogProc glGetProgramInfoLog;
        public delegate void glGetProgramivProc(uint program, uint pname, out int parameter);
        public static glGetProgramivProc glGetProgramiv;
        private delegate void glGetQueryObjectuivProc(uint id, uint pname, uint[] parameters);
        private static glGetQueryObjectuivProc _glGetQueryObjectuiv;
        public delegate void glGetShaderInfoLogProc(uint shader, int bufSize, out int length, StringBuilder infoLog);
        public static glGetShaderInfoLogProc glGetShaderInfoLog;
        public delegate void glGetShaderivProc(uint shader, uint pname, out int parameter);
        public static glGetShaderivProc glGetShaderiv;
        /// <summary>
        /// Returns a pointer to a string that GL owns; the glGetString wrapper copies it, and
        /// nothing here frees it.
        /// </summary>
        private delegate IntPtr glGetStringProc(uint name);
        private static glGetStringProc _glGetString;
        public delegate int glGetUniformLocationProc(uint program, string name);
        public static glGetUniformLocationProc glGetUniformLocation;
        public delegate void glHintProc(uint target, uint mode);
        public static glHintProc glHint;
        /// <summary>
        /// Returns a GL boolean byte; the IsEnabled wrapper turns it into a bool.
        /// </summary>
        private delegate byte glIsEnabledProc(uint cap);
        private static glIsEnabledProc _glIsEnabled;
        public delegate void glLineWidthProc(float width);
        public static glLineWidthProc glLineWidth;
        public delegate void glLinkProgramProc(uint program);
        public static glLinkProgramProc glLinkProgram;
        public delegate void glLoadIdentityProc();
        public static glLoadIdentityProc glLoadIdentity;
        public delegate void glLoadMatrixfProc(float[] m);
        public static glLoadMatrixfProc glLoadMatrixf;
        public delegate void glMatrixModeProc(uint mode);
        public static glMatrixModeProc glMatrixMode;
        public delegate void glMemoryBarrierProc(uint barriers);
        public static glMemoryBarrierProc glMemoryBarrier;
        public delegate void glNormalPointerProc(uint type, int stride, IntPtr pointer);
        public static glNormalPointerProc glNormalPointer;
        public delegate void glPointSizeProc(float size);
        public static glPointSizeProc glPointSize;
        public delegate void glPolygonModeProc(uint face, uint mode);
        public static glPolygonModeProc glPolygonMode;
        public delegate void glPolygonOffsetProc(float factor, float units);
        public static glPolygonOffsetProc glPolygonOffset;
        public delegate void glPopMatrixProc();
        public static glPopMatrixProc glPopMatrix;
        public delegate void glPushMatrixProc();
        public static glPushMatrixProc glPushMatrix;
        public delegate void glReadPixelsProc(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);
        public static glReadPixelsProc glReadPixels;
        /// <summary>
        /// Passing null for length tells GL that each source string is null-terminated.
        /// </summary>
        public delegate void glShaderSourceProc(uint shader, int count, string[] source, int[] length);
        public static glShaderSourceProc glShaderSource;
        public delegate void glStencilFuncProc(uint func, int reference, uint mask);
        public static glStencilFuncProc glStencilFunc;
        public delegate void glStencilMaskProc(uint mask);
        public static glStencilMaskProc glStencilMask;
        public delegate void glStencilOpProc(uint fail, uint zfail, uint zpass);
        public static glStencilOpProc glStencilOp;
        public delegate void glTexCoord2fProc(float s, float t);
        public static glTexCoord2fProc glTexCoord2f;
        public delegate void glTexCoordPointerProc(int size, uint type, int stride, IntPtr pointer);
        public static glTexCoordPointerProc glTexCoordPointer;
        public delegate void glTexEnviProc(uint target, uint pname, int param);
        public static glTexEnviProc glTexEnvi;
        public delegate void glTexGenfvProc(uint coord, uint pname, float[] parameters);
        public static glTexGenfvProc glTexGenfv;
        public delegate void glTexGeniProc(uint coord, uint pname, int param);
        public static glTexGeniProc glTexGeni;
        public delegate void glTexImage2DProc(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels);
        public static glTexImage2DProc glTexImage2D;
        public delegate void glTexParameteriProc(uint target, uint pname, int param);
        public static glTexParameteriProc glTexParameteri;
        public delegate void glTexSubImage2DProc(uint target, int level, int xoffset, int yoffset, int width, int height, uint format, uint type, IntPtr pixels);
        public static glTexSubImage2DProc glTexSubImage2D;
        /// <summary>
        /// Double-precision uniform setter, usable only on contexts that provide it; otherwise the
        /// field stays null after binding.
        /// </summary>
        public delegate void glUniform1dProc(int location, double v0);
        public static glUniform1dProc glUniform1d;
        public delegate void glUniform1fProc(int location, float v0);
        public static glUniform1fProc glUniform1f;
        public delegate void glUniform1fvProc(int location, int count, float[] value);
        public static glUniform1fvProc glUniform1fv;
        public delegate void glUniform1iProc(int location, int v0);
        public static glUniform1iProc glUniform1i;
        public delegate void glUniform1ivProc(int location, int count, int[] value);
        public static glUniform1ivProc glUniform1iv;
        public delegate void glUniform2fProc(int location, float v0, float v1);
        public static glUniform2fProc glUniform2f;
        public delegate void glUniform3fProc(int location, float v0, float v1, float v2);
        public static glUniform3fProc glUniform3f;
        public delegate void glUniform3fvProc(int location, int count, float[] value);
        public static glUniform3fvProc glUniform3fv;
        public delegate void glUniform4fProc(int location, float v0, float v1, float v2, float v3);
        public static glUniform4fProc glUniform4f;
        public delegate void glUniform4fvProc(int location, int count, float[] value);
        public static glUniform4fvProc glUniform4fv;
        public delegate void glUniform4iProc(int location, int v0, int v1, int v2, int v3);
        public static glUniform4iProc glUniform4i;
        /// <summary>
        /// Private because transpose is a GL boolean byte; the public glUniformMatrix4fv wrapper
        /// takes a bool instead.
        /// </summary>
        private delegate void glUniformMatrix4fvProc(int location, int count, byte transpose, float[] value);
        private static glUniformMatrix4fvProc _glUniformMatrix4fv;
        public delegate void glUseProgramProc(uint program);
        public static glUseProgramProc glUseProgram;
        public delegate void glVertex3fProc(float x, float y, float z);
        public static glVertex3fProc glVertex3f;
        public delegate void glVertexAttribDivisorProc(uint index, uint divisor);
        public static glVertexAttribDivisorProc glVertexAttribDivisor;
        /// <summary>
        /// normalized is a GL boolean byte: 1 maps integer data into the 0..1 or -1..1 range, and 0
        /// converts it to float unchanged.
        /// </summary>
        public delegate void glVertexAttribPointerProc(uint index, int size, uint type, byte normalized, int stride, IntPtr pointer);
        public static glVertexAttribPointerProc glVertexAttribPointer;
        public delegate void glVertexPointerProc(int size, uint type, int stride, IntPtr pointer);
        public static glVertexPointerProc glVertexPointer;

        /// <summary>
        /// Chosen once by Initialize and reused on every later call; it stays null on platforms
        /// other than Windows and macOS.
        /// </summary>
        private static IPlatformGetProc _platform;

        /// <summary>
        /// Set by the first Initialize call even when no platform loader exists, so it records only
        /// that Initialize has run, not that GL is usable.
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// True once Initialize found the platform's GL library and bound its core entry points.
        /// </summary>
        public static bool IsAvailable { get; private set; }

        /// <summary>
        /// Requires IsAvailable as well as the four calls, so it reads false before Initialize or
        /// on an unsupported platform.
        /// </summary>
        public static bool HasStencilSupport =>
            Bound(glStencilFunc, glStencilOp, glStencilMask, glClear);

        /// <summary>
        /// Groups the query entry points with the setters for the same pieces of state; any one of
        /// them still unbound makes the whole group false.
        /// </summary>
        public static bool HasStateScopeSupport =>
            Bound(_glIsEnabled, glGetIntegerv, glGetFloatv, glActiveTexture, glBindTexture, glMatrixMode,
                glPushMatrix, glPopMatrix, glBlendFuncSeparate, glDepthFunc, glDepthMask, glCullFace,
                glPolygonOffset, glColor4f, glPointSize, glLineWidth, glHint, glPolygonMode, glUseProgram);

        /// <summary>
        /// Binds every entry point still unbound. Entry points past GL 1.1 resolve only while a
        /// context is current, so the Ensure methods call this again for the ones they need.
        /// </summary>
        public static void Initialize()
        {
            // Set before the platform check, so it is true even when the early return below is
            // taken.
            Initialized = true;
            // The ??= keeps the first loader across calls; on an unsupported OS the expression
            // yields null again on each call.
            _platform ??= OperatingSystem.IsWindows() ? new WindowsGL()
                : OperatingSystem.IsMacOS() ? new MacGL() : null;
            // Without a loader nothing is bound, and IsAvailable keeps its default false.
            if (_platform == null)
                return;

            // The open generic GetProc method on the interface; MakeGenericMethod below closes it
            // over each field's delegate type.
            MethodInfo getProc = typeof(IPlatformGetProc).GetMethod(nameof(IPlatformGetProc.GetProc));
            // NonPublic is included so the private underscore fields are bound too; the int
            // constants and the bool backing fields of the properties also turn up here and are
            // filtered out next.
            foreach (FieldInfo field in typeof(GLWrapper).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Skips non-delegate fields, and skips delegate fields that already hold a value,
                // so an entry point bound by an earlier call is never rebound.
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType) || field.GetValue(null) != null)
                    continue;
                // Invoke passes no arguments, so the generic GetProc takes none. Whatever it
                // returns is stored, and a null result leaves the field unbound for a later
                // Initialize to retry.
                field.SetValue(null, getProc.MakeGenericMethod(field.FieldType).Invoke(_platform, null));
            }

            // Recomputed on every call from five core entry points. For example, a first call that
            // binds all five sets it true, and a later call cannot lower it, because bound fields
            // are skipped above.
            IsAvailable = Bound(glGetError, glGetIntegerv, _glIsEnabled, glEnable, glDisable);
        }

        /// <summary>
        /// Returns true without reinitialising when the group is already complete; otherwise it
        /// runs one more Initialize pass and reports the result.
        /// </summary>
        public static bool EnsureStateScopeSupport() => Ensure(() => HasStateScopeSupport);

        /// <summary>
        /// The clip-plane path also needs the matrix stack calls and glGetIntegerv, so the check
        /// fails if any of them is missing.
        /// </summary>
        public static bool EnsureClipPlaneSupport() =>
            Ensure(() => Bound(glClipPlane, glMatrixMode, glPushMatrix, glPopMatrix, glLoadMatrixf, glGetIntegerv));

        /// <summary>
        /// Checks the vertex-attribute, instancing and buffer-binding calls that an instanced draw
        /// goes through together.
        /// </summary>
        public static bool EnsureInstancedRenderingSupport() =>
            Ensure(() => Bound(glVertexAttribDivisor, glDrawElementsInstanced, glVertexAttribPointer,
                glEnableVertexAttribArray, glDisableVertexAttribArray, glBindVertexArray, glBindBuffer));

        /// <summary>
        /// Runs the check, then at most one Initialize, then the check again. For example, if
        /// glVertexAttribDivisor was null at the first Initialize, a call made while a context is
        /// current binds it, and the second check returns true.
        /// </summary>
        private static bool Ensure(Func<bool> supported)
        {
            // Skipping Initialize when the group is already bound keeps the reflection loop off
            // the hot path of repeated checks.
            if (!supported())
                Initialize();
            // Rechecked after Initialize because binding can still leave fields null; the result
            // is false in that case.
            return supported();
        }

        /// <summary>
        /// IsAvailable is tested first, so every capability check is false until the core entry
        /// points are bound; TrueForAll then requires every listed delegate to be non-null.
        /// </summary>
        private static bool Bound(params Delegate[] procs) => IsAvailable && Array.TrueForAll(procs, p => p != null);

        /// <summary>
        /// Calls the private delegate without checking it, so callers confirm IsAvailable first;
        /// any nonzero byte counts as enabled.
        /// </summary>
        public static bool IsEnabled(uint cap) => _glIsEnabled(cap) != 0;

        /// <summary>
        /// False when glGetIntegerv is unbound or GL reports an error for the query.
        /// </summary>
        public static bool TryGetIntegerv(uint pname, out int value)
        {
            // Assigned first so the out parameter holds 0 when the early return below is taken.
            value = 0;
            // glGetError is required too, since success is judged from the error flag right after
            // the query.
            if (!Bound(glGetIntegerv, glGetError))
                return false;
            // A pname that GL does not recognise leaves an error set instead of throwing, and
            // value may then hold whatever GL wrote or 0.
            glGetIntegerv(pname, out value);
            // Zero means no error is pending. An error left pending by an earlier GL call also
            // surfaces here and makes the result false, because glGetError reports and clears one
            // flag per call.
            return glGetError() == 0;
        }

        /// <summary>
        /// Returns IntPtr.Zero on macOS, before Initialize has chosen a loader, or on unsupported
        /// platforms; only the Windows loader is asked for the current context.
        /// </summary>
        public static IntPtr wglGetCurrentContext() =>
            _platform is WindowsGL ? WindowsGL.wglGetCurrentContext() : IntPtr.Zero;

        /// <summary>
        /// The assignment inside the argument list allocates the out array before the native call,
        /// so GL fills the same array the caller receives. A negative n throws OverflowException
        /// from the array allocation before GL is called.
        /// </summary>
        public static void glGenBuffers(int n, out uint[] buffers) => _glGenBuffers(n, buffers = new uint[n]);

        /// <summary>
        /// Same pattern as glGenBuffers: n new query names are written into a freshly allocated
        /// array that is returned through ids.
        /// </summary>
        public static void glGenQueries(int n, out uint[] ids) => _glGenQueries(n, ids = new uint[n]);

        /// <summary>
        /// Same pattern again, for vertex array object names.
        /// </summary>
        public static void glGenVertexArrays(int n, out uint[] arrays) => _glGenVertexArrays(n, arrays = new uint[n]);

        /// <summary>
        /// Always allocates one element, so the result is in parameters[0]; with GL_QUERY_RESULT on
        /// a GL_TIME_ELAPSED query, that value is the elapsed time in nanoseconds.
        /// </summary>
        public static void glGetQueryObjectuiv(uint id, uint pname, out uint[] parameters) =>
            _glGetQueryObjectuiv(id, pname, parameters = new uint[1]);

        /// <summary>
        /// Copies the GL-owned bytes into a managed string; a null pointer from GL gives null, as
        /// Marshal.PtrToStringAnsi returns null for IntPtr.Zero.
        /// </summary>
        public static string glGetString(uint name) => Marshal.PtrToStringAnsi(_glGetString(name));

        /// <summary>
        /// Converts the bool to 1 or 0 for GL; value must hold count times 16 floats, one 4x4
        /// matrix per count.
        /// </summary>
        public static void glUniformMatrix4fv(int location, int count, bool transpose, float[] value) =>
            _glUniformMatrix4fv(location, count, (byte)(transpose ? 1 : 0), value);
    }
}
