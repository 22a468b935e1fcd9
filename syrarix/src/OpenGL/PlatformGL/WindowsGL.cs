/*
 * Binds Windows OpenGL and GLU entry points for use through IPlatformGetProc. Functions exported
 * by opengl32.dll are declared as static P/Invoke methods. GetProc maps a requested delegate type
 * to one of those methods by name and falls back to wglGetProcAddress for anything not declared
 * here. glGenerateTextureMipmap resolves its pointer the same way on each call, and gluErrorString
 * turns a GLU error code into a managed string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OpenGL.PlatformGL
{
    class WindowsGL : IPlatformGetProc
    {
        /// <summary>
        /// Built on the first GetProc call from this type's public methods whose names start with
        /// "gl", keyed by method name.
        /// </summary>
        Dictionary<string, MethodInfo> _glMethods;
        const string OPENGL_LIB = "opengl32.dll";

        /// <summary>
        /// face selects front, back or both faces; mode selects how those polygons are rasterised.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glPolygonMode")]
        public static extern void glPolygonMode(UInt32 face, UInt32 mode);

        /// <summary>
        /// Resolves functions that are not in the DllImport list. It needs a current GL context,
        /// and the lookups here treat IntPtr.Zero as not found.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "wglGetProcAddress")]
        public static extern IntPtr wglGetProcAddress(string function);

        [DllImport(OPENGL_LIB, EntryPoint = "glBlendFunc")]
        public static extern void glBlendFunc(UInt32 sfactor, UInt32 dfactor);

        [DllImport(OPENGL_LIB, EntryPoint = "glCullFace")]
        public static extern void glCullFace(UInt32 mode);

        [DllImport(OPENGL_LIB, EntryPoint = "glLineWidth")]
        public static extern void glLineWidth(float width);

        [DllImport(OPENGL_LIB, EntryPoint = "glPointSize")]
        public static extern void glPointSize(float size);

        [DllImport(OPENGL_LIB, EntryPoint = "glGetError")]
        public static extern UInt32 glGetError();

        [DllImport(OPENGL_LIB, EntryPoint = "glGetIntegerv")]
        public static extern void glGetIntegerv(UInt32 pname, out Int32 data);

        /// <summary>
        /// The caller must supply an array large enough for every value the query writes; the
        /// marshaller copies the results back into it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGetFloatv")]
        public static extern void glGetFloatv(UInt32 pname, [Out] float[] data);

        [DllImport(OPENGL_LIB, EntryPoint = "glEnable")]
        public static extern void glEnable(UInt32 cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexGeni")]
        public static extern void glTexGeni(UInt32 coord, UInt32 pname, Int32 param);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexGenfv")]
        public static extern void glTexGenfv(UInt32 coord, UInt32 pname,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeConst = 4)] float[] parameters);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexEnvi")]
        public static extern void glTexEnvi(UInt32 target, UInt32 pname, Int32 param);

        [DllImport(OPENGL_LIB, EntryPoint = "glDisable")]
        public static extern void glDisable(UInt32 cap);

        /// <summary>
        /// Returns GL_TRUE or GL_FALSE as a byte rather than a bool.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glIsEnabled")]
        public static extern byte glIsEnabled(UInt32 cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glHint")]
        public static extern void glHint(UInt32 target, UInt32 mode);

        /// <summary>
        /// GL's boolean argument is a byte, so callers pass 1 or 0.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDepthMask")]
        public static extern void glDepthMask(byte flag);

        [DllImport(OPENGL_LIB, EntryPoint = "glColorMask")]
        public static extern void glColorMask(byte red, byte green, byte blue, byte alpha);

        [DllImport(OPENGL_LIB, EntryPoint = "glDrawArrays")]
        public static extern void glDrawArrays(UInt32 mode, Int32 first, Int32 count);

        /// <summary>
        /// indices is either a byte offset into the bound element buffer or a pointer to the index
        /// data.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glDrawElements")]
        public static extern void glDrawElements(UInt32 mode, Int32 count, UInt32 type, IntPtr indices);

        [DllImport(OPENGL_LIB, EntryPoint = "glBindTexture")]
        public static extern void glBindTexture(UInt32 target, UInt32 texture);

        /// <summary>
        /// textures must hold at least n elements; the generated names are written into it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGenTextures")]
        public static extern void glGenTextures(Int32 n, [MarshalAs(UnmanagedType.LPArray)] UInt32[] textures);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexImage2D")]
        public static extern void glTexImage2D(UInt32 target, Int32 level, Int32 internalformat, Int32 width,
            Int32 height, Int32 border, UInt32 format, UInt32 type, IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glDeleteTextures")]
        public static extern void glDeleteTextures(Int32 n, [MarshalAs(UnmanagedType.LPArray)] UInt32[] textures);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexParameteri")]
        public static extern void glTexParameteri(UInt32 target, UInt32 pname, Int32 param);

        /// <summary>
        /// opengl32.dll does not export this function, so its pointer is looked up through
        /// wglGetProcAddress on every call and wrapped in GenerateTextureMipmapFn. A missing entry
        /// point throws EntryPointNotFoundException instead of returning.
        /// </summary>
        public static void glGenerateTextureMipmap(UInt32 texture)
        {
            var proc = wglGetProcAddress("glGenerateTextureMipmap");
            if (proc == IntPtr.Zero)
                throw new EntryPointNotFoundException("glGenerateTextureMipmap");
            Marshal.GetDelegateForFunctionPointer<GenerateTextureMipmapFn>(proc)(texture);
        }

        /// <summary>
        /// The signature used to call the pointer in glGenerateTextureMipmap; it must match the
        /// native function.
        /// </summary>
        delegate void GenerateTextureMipmapFn(UInt32 texture);

        [DllImport(OPENGL_LIB, EntryPoint = "glFinish")]
        public static extern void glFinish();

        [DllImport(OPENGL_LIB, EntryPoint = "wglGetCurrentContext")]
        public static extern IntPtr wglGetCurrentContext();

        /// <summary>
        /// hdc and hglrc are native handles; the return value reports whether the context was made
        /// current.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "wglMakeCurrent")]
        public static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

        /// <summary>
        /// Comes from User32, not OpenGL, and returns the device context for the given window
        /// handle.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetDC")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport(OPENGL_LIB, EntryPoint = "wglGetCurrentDC")]
        public static extern IntPtr wglGetCurrentDC();

        /// <summary>
        /// Private, so the GetMethods scan in GetProc does not see it. Callers use the
        /// gluErrorString wrapper, which returns a managed string.
        /// </summary>
        [DllImport("glu32.dll", EntryPoint = "gluErrorString")]
        static extern IntPtr gluErrorStringRaw(UInt32 errCode);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexSubImage2D")]
        public static extern void glTexSubImage2D(UInt32 target, Int32 level,
                                 Int32 xoffset, Int32 yoffset,
                                 Int32 width, Int32 height,
                                 UInt32 format, UInt32 type,
                                 IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glMatrixMode")]
        public static extern void glMatrixMode(UInt32 mode);

        /// <summary>
        /// Expects a 16-float array in GL's column-major order.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glLoadMatrixf")]
        public static extern void glLoadMatrixf([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeConst = 16)] float[] m);

        [DllImport(OPENGL_LIB, EntryPoint = "glBegin")]
        public static extern void glBegin(UInt32 mode);

        [DllImport(OPENGL_LIB, EntryPoint = "glDepthFunc")]
        public static extern void glDepthFunc(UInt32 mode);

        [DllImport(OPENGL_LIB, EntryPoint = "glDepthRange")]
        public static extern void glDepthRange(double nearVal, double farVal);

        [DllImport(OPENGL_LIB, EntryPoint = "glAlphaFunc")]
        public static extern void glAlphaFunc(UInt32 func, float reference);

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
        public static extern void glEnableClientState(UInt32 cap);

        [DllImport(OPENGL_LIB, EntryPoint = "glDisableClientState")]
        public static extern void glDisableClientState(UInt32 cap);

        /// <summary>
        /// With no buffer bound, pointer must stay valid until a draw call reads it.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glVertexPointer")]
        public static extern void glVertexPointer(Int32 size, UInt32 type, Int32 stride, IntPtr pointer);

        [DllImport(OPENGL_LIB, EntryPoint = "glNormalPointer")]
        public static extern void glNormalPointer(UInt32 type, Int32 stride, IntPtr pointer);

        [DllImport(OPENGL_LIB, EntryPoint = "glTexCoordPointer")]
        public static extern void glTexCoordPointer(Int32 size, UInt32 type, Int32 stride, IntPtr pointer);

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

        [DllImport(OPENGL_LIB, EntryPoint = "glClipPlane")]
        public static extern void glClipPlane(UInt32 plane, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeConst = 4)] double[] equation);

        [DllImport(OPENGL_LIB, EntryPoint = "glClear")]
        public static extern void glClear(UInt32 mask);

        [DllImport(OPENGL_LIB, EntryPoint = "glColorPointer")]
        public static extern void glColorPointer(Int32 size, UInt32 type, Int32 stride, IntPtr pointer);

        /// <summary>
        /// Returns a pointer to a native string that must be converted, for example with
        /// Marshal.PtrToStringAnsi as gluErrorString does.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glGetString")]
        public static extern IntPtr glGetString(UInt32 name);

        /// <summary>
        /// pixels must point to memory large enough for width × height pixels in the given format
        /// and type.
        /// </summary>
        [DllImport(OPENGL_LIB, EntryPoint = "glReadPixels")]
        public static extern void glReadPixels(Int32 x, Int32 y, Int32 width, Int32 height, UInt32 format, UInt32 type, IntPtr pixels);

        [DllImport(OPENGL_LIB, EntryPoint = "glStencilFunc")]
        public static extern void glStencilFunc(UInt32 func, Int32 reference, UInt32 mask);

        [DllImport(OPENGL_LIB, EntryPoint = "glStencilMask")]
        public static extern void glStencilMask(UInt32 mask);

        [DllImport(OPENGL_LIB, EntryPoint = "glStencilOp")]
        public static extern void glStencilOp(UInt32 fail, UInt32 zfail, UInt32 zpass);

        /// <summary>
        /// The requested delegate type is matched by name, so a type called glEnableProc resolves
        /// to glEnable. A declared method with that name is bound with CreateDelegate, which throws
        /// when its signature differs from T. Otherwise the address comes from wglGetProcAddress,
        /// and null is returned when that lookup gives IntPtr.Zero.
        /// </summary>
        public Delegate GetProc<T>()
        {
            // The method map is filled once per instance, on first use.
            if (_glMethods == null)
            {
                _glMethods = new Dictionary<string, MethodInfo>();
                foreach (var m in this.GetType().GetMethods())
                {
                    // The ordinal comparison matches the lowercase prefix exactly. The wgl
                    // functions and GetDC fail the test and stay out of the map, while
                    // gluErrorString passes it.
                    if (m.Name.StartsWith("gl", StringComparison.Ordinal))
                        _glMethods.Add(m.Name, m);
                }
            }

            var requestedName = typeof(T).Name;
            // Drops the last four characters on the assumption that the name ends in Proc. A type
            // name shorter than four characters makes the range throw.
            requestedName = requestedName[..^"Proc".Length];
            if (_glMethods.ContainsKey(requestedName))
                return _glMethods[requestedName].CreateDelegate(typeof(T));

            var proc = wglGetProcAddress(requestedName);
            if (proc == IntPtr.Zero)
                return null;
            else
                return Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
        }

        /// <summary>
        /// A null pointer and a failed conversion both give an empty string, so callers never
        /// receive null.
        /// </summary>
        public static string gluErrorString(uint errCode)
        {
            var strPtr = gluErrorStringRaw(errCode);
            if (strPtr == IntPtr.Zero)
                return string.Empty;

            var str = Marshal.PtrToStringAnsi(strPtr);
            if (str == null)
                return string.Empty;

            return str;
        }
    }
}
