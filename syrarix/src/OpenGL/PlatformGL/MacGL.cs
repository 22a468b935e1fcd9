/*
 * Exposes OpenGL functions through IPlatformGetProc without a native address lookup. Each function
 * is declared below as a public static extern. GetProc<T> uses reflection to find the one named
 * after the delegate type T and binds a delegate to it. The method table behind that lookup is
 * built on the first GetProc call and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;

namespace OpenGL.PlatformGL {
  internal class MacGL : IPlatformGetProc {
    /// <summary>
    /// The "__Internal" library name makes the runtime resolve each entry point from symbols
    /// already linked into the host process, instead of loading a library file by name.
    /// </summary>
    const string OPENGL_LIB = "__Internal";

    // From:
    // https://opentk.github.io/articles/minimal_setup.html

    Dictionary<string, MethodInfo> _glMethods;

    /// <summary>
    /// Returns a delegate of type T bound to the extern whose name is T's name minus its last four
    /// characters, or null when there is no such extern. T must have the same parameter and return
    /// types as the extern, because CreateDelegate throws ArgumentException on a mismatch.
    /// </summary>
    public Delegate GetProc<T>() {
      // The table is filled once, on the first call, and kept on the instance, so reflection runs
      // only once per instance.
      if (_glMethods == null) {
        _glMethods = new Dictionary<string, MethodInfo>();
        // GetMethods returns public methods only, static ones included, so every public extern
        // here is picked up.
        foreach (var meth in GetType().GetMethods()) {
          // The ordinal, case-sensitive "gl" test keeps out inherited members such as GetType and
          // GetProc itself, which start with a capital G.
          if (meth.Name.StartsWith("gl", StringComparison.Ordinal)) {
            // Add throws on a repeated key, so two public methods sharing one gl name, such as an
            // overload, would make the first GetProc call throw.
            _glMethods.Add(meth.Name, meth);
          }
        }
      }

      string typeName = typeof(T).Name;
      // Name is GLMethodNameProc
      // Example glGenTextures
      typeName = typeName.Substring(0, typeName.Length - "Proc".Length);
      if(_glMethods.ContainsKey(typeName)) {
        // The matched methods are static, so the delegate has no target object and calls straight
        // into the native entry point.
        return _glMethods[typeName].CreateDelegate(typeof(T));
      }
      // Null means no extern of that name exists here, so callers must check the result before
      // invoking it.
      return null;
    }

    // Delegates for getting OPengl method lists
    // Note - do NOT use these directly
    [DllImport(OPENGL_LIB, EntryPoint = "glPolygonMode")]
    public static extern void glPolygonMode(uint face, uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glBlendFunc")]
    public static extern void glBlendFunc(uint sfactor, uint dfactor);
    [DllImport(OPENGL_LIB, EntryPoint = "glBlendFuncSeparate")]
    public static extern void glBlendFuncSeparate(uint srcRGB, uint dstRGB, uint srcAlpha, uint dstAlpha);
    [DllImport(OPENGL_LIB, EntryPoint = "glCullFace")]
    public static extern void glCullFace(uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glLineWidth")]
    public static extern void glLineWidth(float width);
    [DllImport(OPENGL_LIB, EntryPoint = "glPointSize")]
    public static extern void glPointSize(float size);
    /// <summary>
    /// glGetError returns one recorded error and clears it; to drain all recorded errors, call it
    /// until it returns zero (GL_NO_ERROR).
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGetError")]
    public static extern uint glGetError();
    [DllImport(OPENGL_LIB, EntryPoint = "glGetIntegerv")]
    public static extern void glGetIntegerv(uint pname, out int data);
    /// <summary>
    /// [Out] copies the native results back into the caller's array, which must already hold as
    /// many floats as the query returns, for example 16 for a matrix.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGetFloatv")]
    public static extern void glGetFloatv(uint pname, [Out] float[] data);
    [DllImport(OPENGL_LIB, EntryPoint = "glEnable")]
    public static extern void glEnable(uint cap);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexGeni")]
    public static extern void glTexGeni(uint coord, uint pname, int param);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexGenfv")]
    public static extern void glTexGenfv(uint coord, uint pname, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeConst = 4)] float[] parameters );
    [DllImport(OPENGL_LIB, EntryPoint = "glTexEnvi")]
    public static extern void glTexEnvi(uint target, uint pname, int param);
    [DllImport(OPENGL_LIB, EntryPoint = "glDisable")]
    public static extern void glDisable(uint cap);
    /// <summary>
    /// GLboolean is one byte, so flags and results here are byte values: zero means false and any
    /// other value means true.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glIsEnabled")]
    public static extern byte glIsEnabled(uint cap);
    [DllImport(OPENGL_LIB, EntryPoint = "glHint")]
    public static extern void glHint(uint target, uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glDepthMask")]
    public static extern void glDepthMask(byte flag);
    [DllImport(OPENGL_LIB, EntryPoint = "glColorMask")]
    public static extern void glColorMask(byte red, byte green, byte blue, byte alpha);
    [DllImport(OPENGL_LIB, EntryPoint = "glDrawArrays")]
    public static extern void glDrawArrays(uint mode, int first, int count);
    /// <summary>
    /// indices is a byte offset into the bound element array buffer when one is bound, and a client
    /// memory address otherwise, which is why it is an IntPtr.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glDrawElements")]
    public static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);
    [DllImport(OPENGL_LIB, EntryPoint = "glBindTexture")]
    public static extern void glBindTexture(uint target, uint texture);
    /// <summary>
    /// The array receives n new names and must have at least n elements; glDeleteTextures frees
    /// names from an array of the same shape.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGenTextures")]
    public static extern void glGenTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);
    /// <summary>
    /// pixels may be IntPtr.Zero to allocate a level without uploading data; otherwise it must
    /// point at width times height texels in the given format and type.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glTexImage2D")]
    public static extern void glTexImage2D(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels);
    [DllImport(OPENGL_LIB, EntryPoint = "glDeleteTextures")]
    public static extern void glDeleteTextures(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] textures);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexParameteri")]
    public static extern void glTexParameteri(uint target, uint pname, int param);
    /// <summary>
    /// This takes a texture name directly, while glGenerateMipmap further down acts on whatever
    /// texture is bound to a target.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGenerateTextureMipmap")]
    public static extern void glGenerateTextureMipmap(uint texture);
    [DllImport(OPENGL_LIB, EntryPoint = "glFinish")]
    public static extern void glFinish();
    [DllImport(OPENGL_LIB, EntryPoint = "glBindBuffer")]
    public static extern void glBindBuffer(uint target, uint buffer);
    [DllImport(OPENGL_LIB, EntryPoint = "glDeleteBuffers")]
    public static extern void glDeleteBuffers(int n, uint[] buffers);
    [DllImport(OPENGL_LIB, EntryPoint = "glGenBuffers")]
    public static extern void glGenBuffers(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] buffers);
    /// <summary>
    /// size is an IntPtr because GLsizeiptr is pointer-sized; passing IntPtr.Zero as data reserves
    /// that many bytes without copying anything.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glBufferData")]
    public static extern void glBufferData(uint target, IntPtr size, IntPtr data, uint usage);
    [DllImport(OPENGL_LIB, EntryPoint = "glAttachShader")]
    public static extern void glAttachShader(uint program, uint shader);
    [DllImport(OPENGL_LIB, EntryPoint = "glCompileShader")]
    public static extern void glCompileShader(uint shader);
    [DllImport(OPENGL_LIB, EntryPoint = "glDeleteShader")]
    public static extern void glDeleteShader(uint shader);
    [DllImport(OPENGL_LIB, EntryPoint = "glDeleteProgram")]
    public static extern void glDeleteProgram(uint program);
    /// <summary>
    /// A shader needs glCreateShader, glShaderSource and glCompileShader, with glGetShaderiv to
    /// check status, then glAttachShader and glLinkProgram before glUseProgram makes the program
    /// current.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glCreateShader")]
    public static extern uint glCreateShader(uint type);
    [DllImport(OPENGL_LIB, EntryPoint = "glCreateProgram")]
    public static extern uint glCreateProgram();
    /// <summary>
    /// Passing null for length tells OpenGL that each source string runs to its null terminator.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glShaderSource")]
    public static extern void glShaderSource(uint shader, int count, string[] source, int[] length);
    [DllImport(OPENGL_LIB, EntryPoint = "glUseProgram")]
    public static extern void glUseProgram(uint program);
    [DllImport(OPENGL_LIB, EntryPoint = "glGetShaderiv")]
    public static extern void glGetShaderiv(uint shader, uint pname, out int parameter);
    /// <summary>
    /// Create the StringBuilder with a capacity of at least bufSize, since OpenGL writes up to
    /// bufSize characters into it and reports the count in length.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGetShaderInfoLog")]
    public static extern void glGetShaderInfoLog(uint shader, int bufSize, out int length, System.Text.StringBuilder infoLog);
    [DllImport(OPENGL_LIB, EntryPoint = "glLinkProgram")]
    public static extern void glLinkProgram(uint program);
    /// <summary>
    /// Both location queries return -1 for a name that is not an active attribute or uniform of the
    /// linked program, for example one the compiler dropped.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGetAttribLocation")]
    public static extern int glGetAttribLocation(uint program, string name);
    [DllImport(OPENGL_LIB, EntryPoint = "glGetUniformLocation")]
    public static extern int glGetUniformLocation(uint program, string name);
    [DllImport(OPENGL_LIB, EntryPoint = "glDisableVertexAttribArray")]
    public static extern void glDisableVertexAttribArray(uint index);
    [DllImport(OPENGL_LIB, EntryPoint = "glEnableVertexAttribArray")]
    public static extern void glEnableVertexAttribArray(uint index);
    /// <summary>
    /// The glUniform setters write to the program made current by glUseProgram, so that call must
    /// come first; a location of -1 is silently ignored.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform1f")]
    public static extern void glUniform1f(int location, float v0);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform2f")]
    public static extern void glUniform2f(int location, float v0, float v1);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform3f")]
    public static extern void glUniform3f(int location, float v0, float v1, float v2);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform4f")]
    public static extern void glUniform4f(int location, float v0, float v1, float v2, float v3);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform1i")]
    public static extern void glUniform1i(int location, int v0);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform2i")]
    public static extern void glUniform2i(int location, int v0, int v1);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform3i")]
    public static extern void glUniform3i(int location, int v0, int v1, int v2);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform4i")]
    public static extern void glUniform4i(int location, int v0, int v1, int v2, int v3);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform1fv")]
    public static extern void glUniform1fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform2fv")]
    public static extern void glUniform2fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform3fv")]
    public static extern void glUniform3fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform4fv")]
    public static extern void glUniform4fv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniform1iv")]
    public static extern void glUniform1iv(int location, int count, [MarshalAs(UnmanagedType.LPArray)] int[] value);
    /// <summary>
    /// The I-suffixed setters feed integer shader attributes and the plain setters further down
    /// feed float ones; mixing the two leaves the shader reading undefined values.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI1i")]
    public static extern void glVertexAttribI1i(uint index, int x);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI2i")]
    public static extern void glVertexAttribI2i(uint index, int x, int y);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI3i")]
    public static extern void glVertexAttribI3i(uint index, int x, int y, int z);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribI4i")]
    public static extern void glVertexAttribI4i(uint index, int x, int y, int z, int w);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib1f")]
    public static extern void glVertexAttrib1f(uint index, float x);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib2f")]
    public static extern void glVertexAttrib2f(uint index, float x, float y);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib3f")]
    public static extern void glVertexAttrib3f(uint index, float x, float y, float z);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttrib4f")]
    public static extern void glVertexAttrib4f(uint index, float x, float y, float z, float w);
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexAttribPointer")]
    public static extern void glVertexAttribPointer(uint index, int size, uint type, byte normalized, int stride, IntPtr pointer);
    [DllImport(OPENGL_LIB, EntryPoint = "glPatchParameteri")]
    public static extern void glPatchParameteri(uint pname, int value);
    /// <summary>
    /// With transpose set to zero, the array is read column-major, which is the OpenGL convention,
    /// so a row-major matrix needs transpose set or its elements reordered.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glUniformMatrix3fv")]
    public static extern void glUniformMatrix3fv(int location, int count, byte transpose, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glUniformMatrix4fv")]
    public static extern void glUniformMatrix4fv(int location, int count, byte transpose, [MarshalAs(UnmanagedType.LPArray)] float[] value);
    [DllImport(OPENGL_LIB, EntryPoint = "glBindVertexArray")]
    public static extern void glBindVertexArray(uint array);
    [DllImport(OPENGL_LIB, EntryPoint = "glDeleteVertexArrays")]
    public static extern void glDeleteVertexArrays(int n, uint[] arrays);
    [DllImport(OPENGL_LIB, EntryPoint = "glGenVertexArrays")]
    public static extern void glGenVertexArrays(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] arrays);
    [DllImport(OPENGL_LIB, EntryPoint = "glActiveTexture")]
    public static extern void glActiveTexture(uint id);
    /// <summary>
    /// OpenGL reads this value as a texture target, such as GL_TEXTURE_2D, and builds mipmaps for
    /// the texture bound there.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGenerateMipmap")]
    public static extern void glGenerateMipmap(uint id);
    /// <summary>
    /// glTexStorage2D allocates immutable storage for all levels at once, so data goes in through
    /// glTexSubImage2D; glTexImage2D on such a texture is an error.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glTexStorage2D")]
    public static extern void glTexStorage2D(uint target, int levels, uint internalformat, int width, int height);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexSubImage2D")]
    public static extern void glTexSubImage2D(uint target, int level, int xoffset, int yoffset, int width, int height, uint format, uint type, IntPtr pixels);
    /// <summary>
    /// The matrix stack, immediate-mode and client-state calls from here on belong to the
    /// fixed-function pipeline and exist only in a compatibility context, not a core profile.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glMatrixMode")]
    public static extern void glMatrixMode(uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glLoadMatrixf")]
    public static extern void glLoadMatrixf([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeConst = 16)] float[] m);
    [DllImport(OPENGL_LIB, EntryPoint = "glDepthFunc")]
    public static extern void glDepthFunc(uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glDepthRange")]
    public static extern void glDepthRange(double nearVal, double farVal);
    [DllImport(OPENGL_LIB, EntryPoint = "glAlphaFunc")]
    public static extern void glAlphaFunc(uint func, float reference);
    /// <summary>
    /// Vertex, colour and texture coordinate calls are valid only between glBegin and glEnd, and
    /// each attribute call applies to the next glVertex3f.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glBegin")]
    public static extern void glBegin(uint mode);
    [DllImport(OPENGL_LIB, EntryPoint = "glEnd")]
    public static extern void glEnd();
    [DllImport(OPENGL_LIB, EntryPoint = "glVertex3f")]
    public static extern void glVertex3f(float x, float y, float z);
    [DllImport(OPENGL_LIB, EntryPoint = "glColor4f")]
    public static extern void glColor4f(float r, float g, float b, float a);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexCoord2f")]
    public static extern void glTexCoord2f(float s, float t);
    [DllImport(OPENGL_LIB, EntryPoint = "glPushAttrib")]
    public static extern void glPushAttrib(uint mask);
    [DllImport(OPENGL_LIB, EntryPoint = "glPopAttrib")]
    public static extern void glPopAttrib();
    [DllImport(OPENGL_LIB, EntryPoint = "glEnableClientState")]
    public static extern void glEnableClientState(uint cap);
    [DllImport(OPENGL_LIB, EntryPoint = "glDisableClientState")]
    public static extern void glDisableClientState(uint cap);
    /// <summary>
    /// With no buffer bound, these pointers address client memory that must stay valid until the
    /// draw call reads it; the matching client state must be enabled first.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glVertexPointer")]
    public static extern void glVertexPointer(int size, uint type, int stride, IntPtr pointer);
    [DllImport(OPENGL_LIB, EntryPoint = "glNormalPointer")]
    public static extern void glNormalPointer(uint type, int stride, IntPtr pointer);
    [DllImport(OPENGL_LIB, EntryPoint = "glTexCoordPointer")]
    public static extern void glTexCoordPointer(int size, uint type, int stride, IntPtr pointer);
    [DllImport(OPENGL_LIB, EntryPoint = "glPolygonOffset")]
    public static extern void glPolygonOffset(float factor, float units);
    [DllImport(OPENGL_LIB, EntryPoint = "glLoadIdentity")]
    public static extern void glLoadIdentity();
    [DllImport(OPENGL_LIB, EntryPoint = "glPushMatrix")]
    public static extern void glPushMatrix();
    [DllImport(OPENGL_LIB, EntryPoint = "glPopMatrix")]
    public static extern void glPopMatrix();
    [DllImport(OPENGL_LIB, EntryPoint = "glScalef")]
    public static extern void glScalef(float x, float y, float z);
    [DllImport(OPENGL_LIB, EntryPoint = "glClear")]
    public static extern void glClear(uint mask);
    [DllImport(OPENGL_LIB, EntryPoint = "glColorPointer")]
    public static extern void glColorPointer(int size, uint type, int stride, IntPtr pointer);
    /// <summary>
    /// The returned pointer refers to a static null-terminated string owned by OpenGL; convert it,
    /// for example with Marshal.PtrToStringAnsi, and never free it.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glGetString")]
    public static extern IntPtr glGetString(uint name);
    /// <summary>
    /// pixels must point to at least width times height times the bytes per pixel of the format and
    /// type, for example 4 bytes each for RGBA with unsigned bytes.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glReadPixels")]
    public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);
    [DllImport(OPENGL_LIB, EntryPoint = "glStencilFunc")]
    public static extern void glStencilFunc(uint func, int reference, uint mask);
    [DllImport(OPENGL_LIB, EntryPoint = "glStencilMask")]
    public static extern void glStencilMask(uint mask);
    [DllImport(OPENGL_LIB, EntryPoint = "glStencilOp")]
    public static extern void glStencilOp(uint fail, uint zfail, uint zpass);
    /// <summary>
    /// The plane equation is marshalled as exactly four doubles in one fixed-size array.
    /// </summary>
    [DllImport(OPENGL_LIB, EntryPoint = "glClipPlane")]
    public static extern void glClipPlane(uint plane, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeConst = 4)] double[] equation);
  }
}
