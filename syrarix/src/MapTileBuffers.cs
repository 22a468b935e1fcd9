/*
 * Holds one textured quad and its texture, which is either an RGBA byte texture made through the
 * base helpers or an RGBA32F float texture, called combined, allocated here. The class records the
 * allocated size and which kind of texture it holds. Updates of the same size and kind overwrite
 * pixels in place with glTexSubImage2D, and a change of size or kind reallocates the texture.
 * EnsureInteropCombinedTexture allocates an uninitialised float texture and reports whether it
 * made a new one.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Core;
using syrarix.Core.Geometry;
using static OpenGL.GLWrapper;
using Point = Rhino.Geometry.Point;

namespace syrarix
{
    internal class MapTileBuffers : GLBuffersBase
    {
        /// <summary>
        /// -1 until the first allocation, so any real size counts as a mismatch.
        /// </summary>
        private int _texWidth = -1;
        private int _texHeight = -1;
        /// <summary>
        /// True only while TextureId holds the float texture from AllocateCombinedTexture.
        /// </summary>
        private bool _colorTextureIsCombined;

        public int AllocatedWidth => _texWidth;
        public int AllocatedHeight => _texHeight;

        /// <summary>
        /// Clearing the flag makes both update paths reallocate rather than write into the released
        /// texture.
        /// </summary>
        public override void CleanupTexture()
        {
            base.CleanupTexture();
            _colorTextureIsCombined = false;
        }

        /// <summary>
        /// Releases any current texture first; a null rgba pins to a null pointer, which allocates
        /// storage with undefined contents. Filtering is nearest and edges clamp, so texels are not
        /// blended.
        /// </summary>
        private unsafe void AllocateCombinedTexture(float[]? rgba, int width, int height)
        {
            CleanupTexture();
            _texWidth = width;
            _texHeight = height;

            var texIds = new uint[1];
            glGenTextures(1, texIds);
            TextureId = texIds[0];
            glBindTexture(GL_TEXTURE_2D, TextureId);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);

            fixed (float* px = rgba)
            {
                glTexImage2D(
                    GL_TEXTURE_2D,
                    0,
                    GL_RGBA32F,
                    width,
                    height,
                    0,
                    GL_RGBA,
                    GL_FLOAT,
                    (nint)px);
            }

            glBindTexture(GL_TEXTURE_2D, 0);
            _colorTextureIsCombined = true;
        }

        /// <summary>
        /// rgba must hold width * height * 4 floats; same-size combined textures are overwritten in
        /// place, and anything else is reallocated.
        /// </summary>
        public unsafe void UpdateCombinedTexture(float[] rgba, int width, int height)
        {
            if (TextureId != 0 &&
                width == _texWidth &&
                height == _texHeight &&
                _colorTextureIsCombined)
            {
                glBindTexture(GL_TEXTURE_2D, TextureId);
                fixed (float* px = rgba)
                {
                    glTexSubImage2D(
                        GL_TEXTURE_2D,
                        0,
                        0,
                        0,
                        width,
                        height,
                        GL_RGBA,
                        GL_FLOAT,
                        (nint)px);
                }
                glBindTexture(GL_TEXTURE_2D, 0);
                return;
            }

            AllocateCombinedTexture(rgba, width, height);
        }

        /// <summary>
        /// Returns true only when a new texture was allocated; its contents are undefined until
        /// written, and the previous texture is gone.
        /// </summary>
        public bool EnsureInteropCombinedTexture(int width, int height)
        {
            if (TextureId != 0 &&
                _texWidth == width &&
                _texHeight == height &&
                _colorTextureIsCombined)
            {
                return false;
            }

            AllocateCombinedTexture(null, width, height);
            return true;
        }

        /// <summary>
        /// One quad over the whole texture, as two triangles: the corners run counter-clockwise from
        /// the one at texture coordinate (0,0).
        /// </summary>
        public unsafe void CreateQuad(Point3d[] corners)
        {
            CleanupMeshBuffers();
            float[] vertices = corners.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
            // Corner i gets UV i, so corners[0] maps to (0,0) and corners[2] to (1,1).
            float[] uvs = { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f };
            // Triangles 0-1-2 and 0-2-3 share the diagonal from corner 0 to corner 2.
            uint[] indices = { 0, 1, 2, 0, 2, 3 };
            IndexCount = indices.Length;

            // Positions, UVs and indices each go into their own buffer, and all buffers are
            // unbound before ConfigureVAO.
            glGenBuffers(1, out uint[] ids);
            VboVertices = ids[0];
            glBindBuffer(GL_ARRAY_BUFFER, VboVertices);
            fixed (float* p = vertices)
                glBufferData(GL_ARRAY_BUFFER, vertices.Length * sizeof(float), (nint)p, GL_STATIC_DRAW);

            glGenBuffers(1, out ids);
            VboUvs = ids[0];
            glBindBuffer(GL_ARRAY_BUFFER, VboUvs);
            fixed (float* p = uvs)
                glBufferData(GL_ARRAY_BUFFER, uvs.Length * sizeof(float), (nint)p, GL_STATIC_DRAW);

            glGenBuffers(1, out ids);
            Ibo = ids[0];
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, Ibo);
            fixed (uint* p = indices)
                glBufferData(GL_ELEMENT_ARRAY_BUFFER, indices.Length * sizeof(uint), (nint)p, GL_STATIC_DRAW);
            glBindBuffer(GL_ARRAY_BUFFER, 0);
            glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);

            ConfigureVAO();
        }

        /// <summary>
        /// Fills an opaque mid-grey RGBA byte texture and records its size, so a later
        /// UpdateTexture of the same size writes in place.
        /// </summary>
        public void CreatePlaceholderTexture(int size = 256)
        {
            var pixels = new byte[size * size * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i + 0] = 128;
                pixels[i + 1] = 128;
                pixels[i + 2] = 128;
                pixels[i + 3] = 255;
            }
            _texWidth = size;
            _texHeight = size;
            AllocateNewTexture(pixels, size, size);
        }

        public void UpdateTexture(byte[] pixels, int width, int height)
        {
            // Sub-updates keep the existing texture only when the size matches and it is a byte
            // texture; a combined float texture is reallocated as a byte texture.
            if (TextureId != 0 && width == _texWidth && height == _texHeight && !_colorTextureIsCombined)
            {
                UpdateTexturePixels(pixels, width, height);
                return;
            }

            // The size is recorded before allocating, so the next same-size call takes the
            // sub-update path.
            _texWidth = width;
            _texHeight = height;
            AllocateNewTexture(pixels, width, height);
            _colorTextureIsCombined = false;
        }
    }
}
