/*
 * Defers deletion of OpenGL object ids through per-kind concurrent queues. Any code can enqueue an
 * id, and DeletePendingResources later frees everything queued. It frees them in a fixed order:
 * programs, queries, vertex arrays, buffers, then textures.
 */
using System.Collections.Concurrent;
using OpenGL;

namespace syrarix;

internal static class GLResourceManager
{
    public readonly static ConcurrentQueue<uint> ProgramsToDelete = new();
    public readonly static ConcurrentQueue<uint> QueriesToDelete = new();
    public readonly static ConcurrentQueue<uint> TexturesToDelete = new();
    public readonly static ConcurrentQueue<uint> BuffersToDelete = new();
    public readonly static ConcurrentQueue<uint> VaosToDelete = new();

    /// <summary>
    /// One reusable array holds the id for each single-object delete call, so no array is allocated
    /// per id.
    /// </summary>
    private static readonly uint[] _deleteScratch = new uint[1];

    public static void DeletePendingResources()
    {
        // When GL isn't available the queues are left untouched, and their ids are deleted by a
        // later call.
        if (!GLWrapper.IsAvailable)
            return;

        while (ProgramsToDelete.TryDequeue(out uint id1)) GLWrapper.glDeleteProgram(id1);
        while (QueriesToDelete.TryDequeue(out uint id2))
        {
            _deleteScratch[0] = id2;
            GLWrapper.glDeleteQueries(1, _deleteScratch);
        }
        while (VaosToDelete.TryDequeue(out uint id3))
        {
            _deleteScratch[0] = id3;
            GLWrapper.glDeleteVertexArrays(1, _deleteScratch);
        }
        while (BuffersToDelete.TryDequeue(out uint id4))
        {
            _deleteScratch[0] = id4;
            GLWrapper.glDeleteBuffers(1, _deleteScratch);
        }
        while (TexturesToDelete.TryDequeue(out uint id5))
        {
            _deleteScratch[0] = id5;
            GLWrapper.glDeleteTextures(1, _deleteScratch);
        }
    }
}
