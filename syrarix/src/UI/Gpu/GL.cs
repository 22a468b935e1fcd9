/*
 * Imports a few libGLESv2 functions: Flush and Finish, plus fence syncs that let the CPU wait on
 * GPU work. The fence wrappers catch EntryPointNotFoundException, so without sync support
 * FenceSync returns zero, ClientWaitSync reports Unsupported and DeleteSync does nothing. A zero
 * handle stands for "no fence" in all three. The expected order is FenceSync, then one or more
 * ClientWaitSync calls, then DeleteSync. These calls act on the GL context current on the calling
 * thread.
 */
using System.Runtime.InteropServices;

namespace syrarix.UI.Gpu;

internal static class GL
{
    private const string LibGLESv2 = "libGLESv2.dll";
    private const uint GL_SYNC_GPU_COMMANDS_COMPLETE = 0x9117;
    private const uint GL_ALREADY_SIGNALED = 0x911A;
    private const uint GL_TIMEOUT_EXPIRED = 0x911B;
    private const uint GL_CONDITION_SATISFIED = 0x911C;
    private const uint GL_SYNC_FLUSH_COMMANDS_BIT = 0x00000001;

    [DllImport(LibGLESv2, CallingConvention = CallingConvention.Cdecl)]
    private static extern void glFinish();

    [DllImport(LibGLESv2, CallingConvention = CallingConvention.Cdecl)]
    private static extern void glFlush();

    [DllImport(LibGLESv2, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint glFenceSync(uint condition, uint flags);

    [DllImport(LibGLESv2, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint glClientWaitSync(nint sync, uint flags, ulong timeout);

    [DllImport(LibGLESv2, CallingConvention = CallingConvention.Cdecl)]
    private static extern void glDeleteSync(nint sync);

    /// <summary>
    /// Finish blocks until all submitted commands complete, while Flush only submits them.
    /// </summary>
    public static void Finish() => glFinish();

    public static void Flush() => glFlush();

    public static nint FenceSync()
    {
        try
        {
            // The flags argument must be 0 for this condition; a failed creation returns zero.
            return glFenceSync(GL_SYNC_GPU_COMMANDS_COMPLETE, 0);
        }
        catch (EntryPointNotFoundException)
        {
            return nint.Zero;
        }
    }

    public static GpuFenceWaitResult ClientWaitSync(nint sync, bool flushCommands, ulong timeoutNanoseconds)
    {
        if (sync == nint.Zero)
            return GpuFenceWaitResult.Failed;

        try
        {
            // Without the flush bit, a wait on commands that were never submitted may not finish
            // before the timeout.
            var flags = flushCommands ? GL_SYNC_FLUSH_COMMANDS_BIT : 0;
            // Both signaled codes map to Signaled; any other code, such as a wait failure, maps to
            // Failed.
            return glClientWaitSync(sync, flags, timeoutNanoseconds) switch
            {
                GL_ALREADY_SIGNALED => GpuFenceWaitResult.Signaled,
                GL_CONDITION_SATISFIED => GpuFenceWaitResult.Signaled,
                GL_TIMEOUT_EXPIRED => GpuFenceWaitResult.Timeout,
                _ => GpuFenceWaitResult.Failed,
            };
        }
        catch (EntryPointNotFoundException)
        {
            return GpuFenceWaitResult.Unsupported;
        }
    }

    public static void DeleteSync(nint sync)
    {
        if (sync == nint.Zero)
            return;

        try
        {
            glDeleteSync(sync);
        }
        catch (EntryPointNotFoundException)
        {
            // Sync objects are unsupported here; nothing to release.
        }
    }
}
