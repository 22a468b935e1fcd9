/*
 * Thin wrappers over user32 that keep no state of their own. The geometry calls return physical
 * pixels as System.Drawing rectangles, and GetWindowDipScale gives the factor that turns DIPs into
 * those pixels. Monitor work areas and virtual screen bounds are read fresh on every call. The
 * hook delegate, struct, constants and imports are public, so callers can install the keyboard
 * hook and decode its events themselves.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace syrarix.Utils
{
    /// <summary>
    /// The user32 calls the plug-in makes on Windows: window placement, DPI, monitor work areas,
    /// the low-level keyboard hook and the idle time since the last input.
    /// </summary>
    public static class Win32Helpers
    {
        /// <summary>
        /// WH_KEYBOARD_LL selects the low-level keyboard hook in SetWindowsHookEx; WM_KEYDOWN is
        /// the wParam a hook procedure compares against for key presses.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13;
        public const int WM_KEYDOWN = 0x0100;

        /// <summary>
        /// SWP_NOZORDER makes SetWindowPos ignore its insert-after argument, so
        /// SetWindowBoundsNoActivate only moves and sizes the window; SWP_NOACTIVATE leaves focus
        /// where it is.
        /// </summary>
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_NOACTIVATE = 0x0010;
        const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

        /// <summary>
        /// The native side keeps only a function pointer, so whoever installs the hook must keep
        /// this delegate instance referenced until UnhookWindowsHookEx, or the garbage collector
        /// may free it.
        /// </summary>
        public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Read from the hook's lParam; the sequential field order and the pointer-sized
        /// dwExtraInfo must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// cbSize must hold the struct's size before GetMonitorInfo is called; rcWork is the
        /// monitor area without the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(nint hWnd, out RECT rect);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(nint hWnd);

        [DllImport("user32.dll")]
        static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>
        /// The system scale, 1 at 96 DPI.
        /// </summary>
        public static float SystemDpi => GetDpiForSystem() / 96f;

        /// <summary>
        /// The window's bounds in physical pixels, or Rectangle.Empty when they cannot be read.
        /// </summary>
        public static Rectangle GetWindowLocation(nint hWnd)
        {
            if (hWnd == nint.Zero || !GetWindowRect(hWnd, out var r))
                return Rectangle.Empty;
            // FromLTRB turns edges into a size: edges 100, 50, 900, 650 give an 800 by 600
            // rectangle at 100, 50.
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        /// <summary>
        /// Physical pixels per DIP of the window's monitor, 1 at 96 DPI.
        /// </summary>
        public static double GetWindowDipScale(nint hWnd)
        {
            // GetDpiForWindow returns 0 for an invalid window, and a zero handle skips the call;
            // both fall back to the system scale, and 144 DPI gives 1.5.
            var dpi = hWnd == nint.Zero ? 0u : GetDpiForWindow(hWnd);
            return dpi == 0 ? SystemDpi : dpi / 96d;
        }

        public static void SetWindowBoundsNoActivate(nint hWnd, int x, int y, int width, int height)
        {
            SetWindowPos(hWnd, nint.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
        }

        public static Rectangle[] GetMonitorWorkingAreas()
        {
            var areas = new List<Rectangle>();
            // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete
            // before ToArray. Returning true keeps the enumeration going. A monitor whose info
            // cannot be read is skipped, so the array may be shorter than the monitor count, or
            // empty.
            EnumDisplayMonitors(nint.Zero, nint.Zero, (nint monitor, nint hdc, ref RECT rect, nint data) =>
            {
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(monitor, ref info))
                    areas.Add(Rectangle.FromLTRB(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom));
                return true;
            }, nint.Zero);
            return areas.ToArray();
        }

        /// <summary>
        /// The origin is negative when a monitor sits left of or above the primary one.
        /// </summary>
        public static Rectangle GetVirtualScreenBounds() => new Rectangle(
            GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

        /// <summary>
        /// False when the system does not report the last input.
        /// </summary>
        public static bool TryGetMillisecondsSinceLastInput(out uint milliseconds)
        {
            milliseconds = 0;
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info))
                return false;
            // Unsigned wrap-around keeps the result right after the tick count overflows: a
            // current tick of 5 and a last input at 4294967291 give 10.
            milliseconds = unchecked((uint)Environment.TickCount - info.dwTime);
            return true;
        }
    }
}
