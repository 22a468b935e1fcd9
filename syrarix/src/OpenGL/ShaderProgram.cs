/*
 * Holds the uniform values a shader program needs and writes them into GL on request. SetUniform
 * stores each value with a setter, keyed by uniform name; AddUserDefinedUniforms later looks up
 * each name's location on the program and runs its setter. Images are passed as
 * SamplerUniformData, which owns a bitmap and turns it into a GL texture when the setter binds it:
 * the first time, and again after MarkBitmapForUpdate.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Rhino.Geometry;

namespace OpenGL
{
    public class SamplerUniformData
    {
        public uint TextureId { get; private set; }
        /// <summary>
        /// Starts true so that the first UpdateTextureIfNeeded uploads the bitmap.
        /// </summary>
        public bool TextureNeedsUpdate = true;
        public Bitmap Bitmap;

        public SamplerUniformData(Bitmap bitmap)
        {
            // Keeps its own bitmap built from the argument, so the caller may dispose the
            // original.
            Bitmap = new Bitmap(bitmap);
            this.TextureId = 0;
        }

        public void MarkBitmapForUpdate()
        {
            TextureNeedsUpdate = true;
        }

        /// <summary>
        /// Needs a current GL context. The old texture is deleted before a new one is created, so
        /// TextureId can change after each update.
        /// </summary>
        public void UpdateTextureIfNeeded()
        {
            if (TextureNeedsUpdate)
            {
                if (TextureId != 0)
                    GLWrapper.glDeleteTextures(1, [TextureId]);

                TextureId = CreateTexture(Bitmap);
                TextureNeedsUpdate = false;
            }
        }

        /// <summary>
        /// Uploads level 0 from the bitmap's pixel memory, builds mipmaps, sets repeat wrapping and
        /// linear filtering, and returns the new id, or 0 if any step throws.
        /// </summary>
        private static uint CreateTexture(Bitmap bitmap)
        {
            uint textureId;
            try
            {
                Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                uint[] textureIds = new uint[1];
                GLWrapper.glGenTextures(1, textureIds);

                textureId = textureIds[0];
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);

                // 24-bit bitmaps are uploaded as BGR with no alpha channel. Any other format is
                // locked as 32-bit ARGB, which GDI+ converts it to, and uploaded as BGRA to match
                // the byte order GDI+ keeps in memory.
                if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
                {
                    BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    GLWrapper.glTexImage2D(
                        GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGB, bitmapData.Width, bitmapData.Height,
                        0, GLWrapper.GL_BGR, GLWrapper.GL_UNSIGNED_BYTE, bitmapData.Scan0);
                    bitmap.UnlockBits(bitmapData);
                }
                else
                {
                    BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    GLWrapper.glTexImage2D(
                        GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGBA, bitmapData.Width, bitmapData.Height,
                        0, GLWrapper.GL_BGRA, GLWrapper.GL_UNSIGNED_BYTE, bitmapData.Scan0);
                    bitmap.UnlockBits(bitmapData);
                }

                // glGenerateMipmap runs after the image upload because the mipmap minification
                // filter set below needs every level present.
                GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
                GLWrapper.glGenerateMipmap(GLWrapper.GL_TEXTURE_2D);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_S, GLWrapper.GL_REPEAT);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_T, GLWrapper.GL_REPEAT);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_LINEAR_MIPMAP_LINEAR);
                GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_LINEAR);
                // Unbinding stops later texture calls from changing this texture.
                GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            }
            catch (Exception)
            {
                textureId = 0;
            }

            return textureId;
        }

        public void Dispose()
        {
            // A second call finds TextureId at 0 and does nothing.
            if (this.TextureId == 0) return;

            GLWrapper.glDeleteTextures(1, [this.TextureId]);
            this.TextureId = 0;
        }
    }

    /// <summary>
    /// ToString joins the components with commas in R, G, B, A order; for example, Vec4(1, 0, 0, 1)
    /// gives "1,0,0,1".
    /// </summary>
    public struct Vec4(float r, float g, float b, float a)
    {
        public float R = r;
        public float G = g;
        public float B = b;
        public float A = a;

        public override string ToString()
        {
            return $"{R},{G},{B},{A}";
        }
    }

    public class ShaderProgram(uint programId)
    {
        public uint Id { get; private set; } = programId;

        /// <summary>
        /// Maps each uniform name to its latest value and the setter that writes it; setting the
        /// same name again replaces the entry.
        /// </summary>
        private Dictionary<string, (object, Action<int, object>)> _userDefinedUniforms = new();

        /// <summary>
        /// Only records the value; nothing reaches GL until AddUserDefinedUniforms runs.
        /// </summary>
        public void SetUniform<T>(string name, T value)
        {
            _userDefinedUniforms[name] = (value, this.GetUniformSetter<T>());
        }

        /// <summary>
        /// The setter switches on the value's runtime type, not on T, so an unsupported value
        /// throws only when the uniforms are applied. T appears only in the exception message.
        /// </summary>
        private Action<int, object> GetUniformSetter<T>()
        {
            return (location, value) =>
            {
                switch (value)
                {
                    case int intValue:
                        GLWrapper.glUniform1i(location, intValue);
                        break;
                    case float floatValue:
                        GLWrapper.glUniform1f(location, floatValue);
                        break;
                    case Point3f vector2Value:
                        GLWrapper.glUniform3f(location, vector2Value.X, vector2Value.Y, vector2Value.Z);
                        break;
                    case Vec4 vector4Value:
                        GLWrapper.glUniform4f(location, vector4Value.R, vector4Value.G, vector4Value.B, vector4Value.A);
                        break;
                    case Transform matrix4Value:
                        // Passing false to ToFloatArray gives the row-major Transform as
                        // column-major data, which is the order GL expects when the transpose flag
                        // is false.
                        GLWrapper.glUniformMatrix4fv(location, 1, false, matrix4Value.ToFloatArray(false));
                        break;
                    case int[] intArrayValue:
                        GLWrapper.glUniform1iv(location, intArrayValue.Length, intArrayValue);
                        break;
                    case float[] floatArrayValue:
                        GLWrapper.glUniform1fv(location, floatArrayValue.Length, floatArrayValue);
                        break;
                    // Arrays are flattened into one float array, with the element count passed
                    // separately. For example, two points give six floats and a count of 2, and
                    // Transform arrays give 16 floats per matrix.
                    case Point3f[] vector2ArrayValue:
                        GLWrapper.glUniform3fv(location, vector2ArrayValue.Length, vector2ArrayValue.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray());
                        break;
                    case Vec4[] vector4ArrayValue:
                        GLWrapper.glUniform4fv(location, vector4ArrayValue.Length, vector4ArrayValue.SelectMany(v => new[] { v.R, v.G, v.B, v.A }).ToArray());
                        break;
                    case Transform[] matrix4ArrayValue:
                        GLWrapper.glUniformMatrix4fv(location, matrix4ArrayValue.Length, false, matrix4ArrayValue.SelectMany(m => m.ToFloatArray(false)).ToArray());
                        break;

                    case SamplerUniformData samplerValue:
                        // Every sampler uniform uses texture unit 3, one of the four units
                        // OpenGLStateScope saves, and leaves that unit active.
                        GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE3);
                        samplerValue.UpdateTextureIfNeeded();
                        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, samplerValue.TextureId);
                        GLWrapper.glUniform1i(location, 3);
                        break;

                    default:
                        throw new ArgumentException($"Unsupported uniform type: {typeof(T)}");
                }
            };
        }

        /// <summary>
        /// glUniform writes to the program currently in use, so this program must be bound with
        /// glUseProgram before calling. Names with location -1, such as uniforms absent from the
        /// linked program, are skipped.
        /// </summary>
        public void AddUserDefinedUniforms()
        {
            foreach(var kvp in _userDefinedUniforms)
            {
                int location = GLWrapper.glGetUniformLocation(this.Id, kvp.Key);
                if (location != -1)
                    kvp.Value.Item2(location, kvp.Value.Item1);
            }
        }

        /// <summary>
        /// Drops every stored value; sampler objects keep their textures until their own Dispose
        /// runs.
        /// </summary>
        public void ClearUniforms()
        {
            _userDefinedUniforms.Clear();
        }
    }
}
