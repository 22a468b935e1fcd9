using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace syrarix.Utils
{
    /// <summary>
    /// The user32 calls the panel, its popups and the keyboard hook make: window and monitor
    /// bounds in physical pixels, DPI, window placement, posted messages and the last input time.
    /// </summary>
    internal static class Win32Helpers
    {
        public const int WH_KEYBOARD_LL = 13;
        public const int WM_KEYDOWN = 0x0100;

        private const int SM_XVIRTUALSCREEN = 76;
        private const int SM_YVIRTUALSCREEN = 77;
        private const int SM_CXVIRTUALSCREEN = 78;
        private const int SM_CYVIRTUALSCREEN = 79;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint MONITORINFOF_PRIMARY = 1;

        public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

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
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
            public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>The window's bounds in physical pixels; empty when the handle has none.</summary>
        public static Rectangle GetWindowLocation(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT rect))
                return Rectangle.Empty;
            return rect.ToRectangle();
        }

        /// <summary>Physical pixels per DIP on the window's monitor (1 at 96 DPI); 0 when unknown.</summary>
        public static double GetWindowDipScale(IntPtr hwnd) =>
            hwnd == IntPtr.Zero ? 0d : GetDpiForWindow(hwnd) / 96d;

        /// <summary>Physical pixels per DIP of the system DPI.</summary>
        public static float SystemDpi => GetDpiForSystem() / 96f;

        /// <summary>The bounds of all monitors together, in physical pixels.</summary>
        public static Rectangle GetVirtualScreenBounds() => new Rectangle(
            GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

        /// <summary>Each monitor's working area (without the taskbar), the primary monitor first.</summary>
        public static IReadOnlyList<Rectangle> GetMonitorWorkingAreas()
        {
            var areas = new List<Rectangle>();
            EnumDisplayMonitors(0, 0, (nint monitor, nint hdc, ref RECT rect, nint data) =>
            {
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    if ((info.dwFlags & MONITORINFOF_PRIMARY) != 0)
                        areas.Insert(0, info.rcWork.ToRectangle());
                    else
                        areas.Add(info.rcWork.ToRectangle());
                }
                return true;
            }, 0);
            return areas;
        }

        /// <summary>Moves and sizes a window in physical pixels without activating it or changing its z-order.</summary>
        public static bool SetWindowBoundsNoActivate(IntPtr hwnd, int x, int y, int width, int height) =>
            SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);

        /// <summary>Time since the last keyboard or mouse input of the session.</summary>
        public static bool TryGetMillisecondsSinceLastInput(out uint milliseconds)
        {
            milliseconds = 0;
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info))
                return false;
            milliseconds = unchecked((uint)Environment.TickCount - info.dwTime);
            return true;
        }
    }
}
