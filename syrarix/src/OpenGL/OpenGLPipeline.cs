/*
 * Runs GL work from inside a Rhino draw callback and builds shader programs.
 * ExecuteInOpenGLContext defers an action to the next PreDrawObjects event, where
 * ActivateGlContext checks that a context is current before running it. CompileProgram compiles
 * each stage through CompileShader, links them, and wraps the resulting id in a ShaderProgram.
 */
using Rhino.Display;

namespace OpenGL
{
    public class OpenGLPipeline
    {
        /// <summary>
        /// Initializes the GL wrapper if needed and reports whether a GL context is current.
        /// </summary>
        public static bool ActivateGlContext()
        {
            if (!GLWrapper.Initialized)
            {
                GLWrapper.Initialize();
            }

            if (!GLWrapper.IsAvailable)
            {
                return false;
            }

            IntPtr context = GLWrapper.wglGetCurrentContext();

            return context != IntPtr.Zero;
        }

        /// <summary>
        /// The handler removes itself before doing anything else, so it runs for one draw event
        /// even if the operation throws. When no context is current, the operation is dropped
        /// rather than retried on a later event.
        /// </summary>
        public static void ExecuteInOpenGLContext(Action operation)
        {
            DisplayPipeline.PreDrawObjects += actionInContext;
            void actionInContext(object sender, DrawEventArgs e)
            {
                DisplayPipeline.PreDrawObjects -= actionInContext;

                if (!ActivateGlContext())
                    return;

                operation();
            }
        }

        /// <summary>
        /// Returns the new shader id on success. On a failed compile the shader object is deleted
        /// and 0 is returned, so callers should treat 0 as failure.
        /// </summary>
        public static uint CompileShader(string code, uint glShaderType)
        {
            var shaderCode = code;
            uint shader = GLWrapper.glCreateShader(glShaderType);
            GLWrapper.glShaderSource(shader, 1, [shaderCode], null);
            GLWrapper.glCompileShader(shader);
            GLWrapper.glGetShaderiv(shader, GLWrapper.GL_COMPILE_STATUS, out int isSuccess);
            if (isSuccess == GLWrapper.GL_TRUE)
            {
                return shader;
            }
            else
            {
                GLWrapper.glDeleteShader(shader);
                return 0;
            }
        }


        public static ShaderProgram CompileProgram(string vertexShaderCode, string fragmentShaderCode, string? geometryShaderCode = null)
        {
            var shaders = new List<uint>()
            {
                CompileShader(vertexShaderCode, GLWrapper.GL_VERTEX_SHADER),
                CompileShader(fragmentShaderCode, GLWrapper.GL_FRAGMENT_SHADER),
            };

            // The geometry stage is compiled and attached only when source for it is given.
            if (geometryShaderCode != null)
                shaders.Add(CompileShader(geometryShaderCode, GLWrapper.GL_GEOMETRY_SHADER));

            uint shaderProgram = GLWrapper.glCreateProgram();

            foreach (uint shader in shaders)
            {
                GLWrapper.glAttachShader(shaderProgram, shader);
            }
            GLWrapper.glLinkProgram(shaderProgram);

            return new ShaderProgram(shaderProgram);
        }
    }
}
