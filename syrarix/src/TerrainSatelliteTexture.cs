/*
 * Loads an image file on a thread-pool task, shrinking it so neither side exceeds 8192 pixels, and
 * keeps the BGRA bytes in memory. EnsureUploaded, called from the UI thread during drawing, turns
 * those bytes into a mipmapped texture once and then frees the array. Release queues the texture
 * for deletion. After Release, EnsureUploaded returns false for good, because the decoded bytes
 * are gone and no new decode is started.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OpenGL;
using static OpenGL.GLWrapper;

namespace syrarix;

/// <summary>
/// A satellite image as an OpenGL texture: decoded on a background task, uploaded lazily on the
/// Rhino UI thread, and released on demand. Images larger than the maximum texture size are
/// downsized here, once.
/// </summary>
internal sealed class TerrainSatelliteTexture
{
    private const int MaxTextureSize = 8192;
    private byte[]? _pixels;
    private int _width, _height;
    /// <summary>
    /// Volatile flags published by the decode task. _decoded is written after _pixels and the size,
    /// so the UI thread never sees it true before those values.
    /// </summary>
    private volatile bool _decoded, _failed;

    public string Path { get; }
    public uint TextureId { get; private set; }
    public bool Failed => _failed;
    public (int Width, int Height) Size => (_width, _height);

    public TerrainSatelliteTexture(string path)
    {
        Path = path;
        // Decoding starts as soon as the object exists. Until it finishes, EnsureUploaded returns
        // false and Failed stays false.
        Task.Run(Decode);
    }

    private void Decode()
    {
        try
        {
            using var source = new Bitmap(Path);
            int width = source.Width, height = source.Height;
            // The scale is applied only when shrinking. A 16384 x 8192 image gets a scale of 0.5
            // and becomes 8192 x 4096; smaller images keep scale 1.
            double scale = Math.Min(1.0, (double)MaxTextureSize / Math.Max(width, height));
            Bitmap oriented = source;
            if (scale < 1.0)
            {
                width = Math.Max(1, (int)(width * scale));
                height = Math.Max(1, (int)(height * scale));
                oriented = new Bitmap(source, width, height);
            }
            // Rows are copied one at a time because the bitmap stride can include padding. This
            // array is tightly packed at width*4 bytes per row.
            var pixels = new byte[width * height * 4];
            var data = oriented.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
            }
            finally
            {
                oriented.UnlockBits(data);
                if (!ReferenceEquals(oriented, source))
                    oriented.Dispose();
            }
            _pixels = pixels;
            _width = width;
            _height = height;
            _decoded = true;
            // The views are redrawn on the UI thread so the next draw can call EnsureUploaded with
            // the new pixels.
            Rhino.RhinoApp.InvokeOnUiThread((Action)(() => Rhino.RhinoDoc.ActiveDoc?.Views.Redraw()));
        }
        catch (Exception ex)
        {
            // On any load error the texture is marked failed and the message is printed on the UI
            // thread; _decoded stays false.
            _failed = true;
            Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
                Rhino.RhinoApp.WriteLine($"syrarix: could not load the satellite image {Path}: {ex.Message}")));
        }
    }

    /// <summary>Uploads the decoded image once. Call on the Rhino UI thread; returns true when
    /// a valid texture is available for drawing.</summary>
    public unsafe bool EnsureUploaded()
    {
        if (TextureId != 0)
            return true;
        // This covers both the still-decoding case and the already-released case.
        if (!_decoded || _pixels is null)
            return false;
        const int GlRgba8 = 32856;
        uint[] textures = new uint[1];
        GLWrapper.glGenTextures(1, textures);
        TextureId = textures[0];
        GLWrapper.glBindTexture(GL_TEXTURE_2D, TextureId);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_LINEAR_MIPMAP_LINEAR);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_LINEAR);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
        // Format32bppArgb stores bytes in B,G,R,A order in memory, which is why the data is passed
        // as GL_BGRA.
        fixed (byte* data = _pixels)
            GLWrapper.glTexImage2D(GL_TEXTURE_2D, 0, GlRgba8, _width, _height, 0,
                GL_BGRA, GL_UNSIGNED_BYTE, (IntPtr)data);
        GLWrapper.glGenerateMipmap(GL_TEXTURE_2D);
        GLWrapper.glBindTexture(GL_TEXTURE_2D, 0);
        // The CPU copy is dropped once the GPU holds the image.
        _pixels = null;
        return true;
    }

    public void Release()
    {
        if (TextureId != 0)
        {
            // Deletion is queued with GLResourceManager, not done here.
            GLResourceManager.TexturesToDelete.Enqueue(TextureId);
            TextureId = 0;
        }
        _pixels = null;
    }
}
