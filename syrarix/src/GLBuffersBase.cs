using OpenGL;
using Rhino.Geometry;
using System;

namespace syrarix
{
	/// <summary>
	/// Base class for OpenGL buffer containers.
	/// Contains common GL resources shared by different renderer types.
	/// </summary>
	internal class GLBuffersBase
	{
		public uint VaoId;
		public uint VboVertices;
		public uint VboUvs;
		public uint Ibo;
		public uint TextureId;
		public int IndexCount;

		/// <summary>Adaptive-decimation cull state; see <see cref="AnalysisDrawIndexBuffer"/>.</summary>
		public AnalysisDrawIndexBuffer DrawIndices { get; } = new AnalysisDrawIndexBuffer();

		/// <summary>IBO used by Draw when cull filtering is active; falls back to full <see cref="Ibo"/>.</summary>
		public uint DrawIbo => DrawIndices.UsingFilteredIndices ? DrawIndices.FilteredIbo : Ibo;
		/// <summary>
		/// The filtered state is checked on every access, so switching cull mode needs no VAO
		/// rebuild.
		/// </summary>
		public int DrawIndexCount => DrawIndices.UsingFilteredIndices ? DrawIndices.FilteredIndexCount : IndexCount;

		public bool UsingFilteredDrawIndices => DrawIndices.UsingFilteredIndices;
		public int LastActiveDrawVertexCount => DrawIndices.LastActiveVertexCount;
		public float LastDrawMaxScalar => DrawIndices.LastMaxScalar;
		public float LastDrawThreshold => DrawIndices.LastThreshold;

		/// <summary>
		/// Cleanup mesh-specific buffers (VAO, VBOs, IBO).
		/// Override in derived classes to add additional cleanup.
		/// </summary>
		public virtual void CleanupMeshBuffers()
		{
			// Resources are enqueued rather than deleted, so this may run off the GL thread. Ids
			// are zeroed so a second call queues nothing.
			DrawIndices.Cleanup();
			if (VaoId != 0) { GLResourceManager.VaosToDelete.Enqueue(VaoId); VaoId = 0; }
			if (VboVertices != 0) { GLResourceManager.BuffersToDelete.Enqueue(VboVertices); VboVertices = 0; }
			if (VboUvs != 0) { GLResourceManager.BuffersToDelete.Enqueue(VboUvs); VboUvs = 0; }
			if (Ibo != 0) { GLResourceManager.BuffersToDelete.Enqueue(Ibo); Ibo = 0; }
		}

		/// <summary>
		/// Cleanup the primary OpenGL texture only.
		/// Safe to call from any thread (enqueue only).
		/// </summary>
		public virtual void CleanupTexture()
		{
			CleanupTexture(ref TextureId);
		}

		/// <summary>
		/// Cleanup a specific texture by reference.
		/// </summary>
		protected void CleanupTexture(ref uint textureId)
		{
			if (textureId != 0) { GLResourceManager.TexturesToDelete.Enqueue(textureId); textureId = 0; }
		}

		/// <summary>
		/// Complete cleanup of all GL resources.
		/// </summary>
		public void Cleanup()
		{
			CleanupMeshBuffers();
			CleanupTexture();
		}

		/// <summary>
		/// Base VAO configuration with vertices, UVs, and indices.
		/// Override to customize attribute layout.
		/// </summary>
		protected virtual void ConfigureVAO()
		{
			GLWrapper.glGenVertexArrays(1, out var vaos);
			VaoId = vaos[0];
			GLWrapper.glBindVertexArray(VaoId);

			// Enable client states
			GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
			// The texture-coordinate array is always enabled, so VboUvs must be filled before this
			// is called.
			GLWrapper.glEnableClientState(GLWrapper.GL_TEXTURE_COORD_ARRAY);

			// Bind vertices to VAO
			GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
			GLWrapper.glVertexPointer(3, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

			GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboUvs);
			GLWrapper.glTexCoordPointer(2, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

			// The element buffer binding is recorded in the VAO. That binding must be made while
			// the VAO is still bound.
			GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);

			// Unbind
			GLWrapper.glBindVertexArray(0);
			GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
			GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
		}

		/// <summary>
		/// Recreate and upload a texture from byte data.
		/// </summary>
		protected void AllocateNewTexture(byte[] pixels, int width, int height)
		{
			// The old texture is queued for deletion and a new id is created, so anything holding
			// the old id must be updated.
			CleanupTexture();
			TextureId = AllocateTexture(pixels, width, height);
		}

		/// <summary>
		/// Reallocate an existing texture's storage without rebinding references.
		/// Safe to call when texture already exists and is bound to a shader.
		/// </summary>
		protected unsafe void ReallocateTexture(ref uint textureId, byte[] pixels, int width, int height)
		{
			// This keeps the same id but replaces the storage, so width and height may change.
			if (textureId == 0)
			{
				textureId = AllocateTexture(pixels, width, height);
				return;
			}

			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_NEAREST);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_NEAREST);
			fixed (byte* p = pixels)
			{
				// The pixels are expected in BGRA byte order, four bytes per texel, and must cover
				// width times height.
				GLWrapper.glTexImage2D(GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGBA8, width, height, 0, GLWrapper.GL_BGRA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
			}
			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
		}

		/// <summary>
		/// Allocate a new OpenGL texture from raw byte data.
		/// </summary>
		protected unsafe uint AllocateTexture(byte[] pixels, int width, int height)
		{
			var texIds = new uint[1];
			GLWrapper.glGenTextures(1, texIds);
			var textureId = texIds[0];

			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_NEAREST);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_NEAREST);
			fixed (byte* p = pixels)
			{
				GLWrapper.glTexImage2D(GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_RGBA8, width, height, 0, GLWrapper.GL_BGRA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
			}
			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

			return textureId;
		}

		/// <summary>
		/// Allocate a single-channel float texture (used for the level map).
		/// </summary>
		protected unsafe uint AllocateFloatTexture(float[] pixels, int width, int height)
		{
			var texIds = new uint[1];
			GLWrapper.glGenTextures(1, texIds);
			var textureId = texIds[0];

			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MIN_FILTER, GLWrapper.GL_NEAREST);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_MAG_FILTER, GLWrapper.GL_NEAREST);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_S, GLWrapper.GL_CLAMP_TO_EDGE);
			GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_WRAP_T, GLWrapper.GL_CLAMP_TO_EDGE);
			fixed (float* p = pixels)
			{
				// The data is one 32-bit float per texel. Edge clamping keeps samples at the
				// borders from wrapping to the opposite side.
				GLWrapper.glTexImage2D(GLWrapper.GL_TEXTURE_2D, 0, GLWrapper.GL_R32F, width, height, 0, GLWrapper.GL_RED, GLWrapper.GL_FLOAT, (IntPtr)p);
			}
			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

			return textureId;
		}

		/// <summary>
		/// Update an existing texture from pixel data.
		/// </summary>
		protected void UpdateTexturePixels(byte[] pixels, int width, int height)
		{
			UpdateTexturePixels(ref TextureId, pixels, width, height);
		}

		/// <summary>
		/// Update an existing texture from pixel data by reference.
		/// </summary>
		protected unsafe void UpdateTexturePixels(ref uint textureId, byte[] pixels, int width, int height)
		{
			// The sub-image update writes from the origin only. Width and height must not exceed
			// the texture's allocated size.
			if (textureId == 0)
			{
				textureId = AllocateTexture(pixels, width, height);
				return;
			}

			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);
			fixed (byte* p = pixels)
			{
				GLWrapper.glTexSubImage2D(GLWrapper.GL_TEXTURE_2D, 0, 0, 0, width, height, GLWrapper.GL_BGRA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
			}
			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
		}

		/// <summary>
		/// Update an existing float texture by reference (fast path, no reallocation).
		/// </summary>
		protected unsafe void UpdateFloatTexturePixels(ref uint textureId, float[] pixels, int width, int height)
		{
			if (textureId == 0)
			{
				textureId = AllocateFloatTexture(pixels, width, height);
				return;
			}

			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, textureId);
			fixed (float* p = pixels)
			{
				GLWrapper.glTexSubImage2D(GLWrapper.GL_TEXTURE_2D, 0, 0, 0, width, height, GLWrapper.GL_RED, GLWrapper.GL_FLOAT, (IntPtr)p);
			}
			GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
		}
	}
}
