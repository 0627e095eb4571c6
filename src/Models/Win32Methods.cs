/*
 * Binds kernel32 calls that create and close a named mutex and user32 calls that raise, show and
 * focus a window; SetWindowPos is reached only through a wrapper that converts the z-order enum.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// The Win32 calls that AppMutex makes.
    /// </summary>
    internal static class Win32Methods
    {
        public enum HWND_POS
        {
            /// <summary>
            /// These are Win32 pseudo handles: -1 places the window above all non-topmost windows
            /// and keeps it there, and -2 moves it back among the non-topmost windows.
            /// </summary>
            HWND_TOPMOST = -1,
            HWND_NOTOPMOST = -2
        }

        [Flags]
        public enum SWP : uint
        {
            /// <summary>
            /// Combine these with |; NOSIZE | NOMOVE (0x0003) makes SetWindowPos ignore its x, y,
            /// cx and cy, so only the z-order and visibility change.
            /// </summary>
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            SHOWWINDOW = 0x0040
        }

        /// <summary>
        /// SetLastError lets the caller read ERROR_ALREADY_EXISTS (183) when the mutex is owned
        /// by another copy.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPosNative(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

        /// <summary>
        /// The insert-after value is a handle-sized pseudo handle, so it is widened here.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, HWND_POS hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags)
        {
            // The int cast comes first so that new IntPtr(int) sign-extends: -1 becomes all ones
            // on 64-bit, as Win32 expects, rather than 0xFFFFFFFF.
            return SetWindowPosNative(hWnd, new IntPtr((int)hWndInsertAfter), x, y, cx, cy, uFlags);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
