/*
 * Declares native Windows calls made through P/Invoke: one that brings a window to the front and
 * three that set the process's DPI awareness, which DpiHelper tries newest first.
 */
using System;
using System.Runtime.InteropServices;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Marshalling the return as Bool turns the native BOOL into true for any nonzero value.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        // Windows 10 1703 and later.
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        // Windows 8.1 and later.
        [DllImport("shcore.dll")]
        public static extern int SetProcessDpiAwareness(int value);

        // Windows Vista and later.
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetProcessDPIAware();
    }
}
