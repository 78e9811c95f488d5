using System;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal static class DpiHelper
    {
        private static readonly IntPtr PerMonitorAwareV2Context = new IntPtr(-4);
        private const int ProcessPerMonitorDpiAware = 2;

        /// <summary>
        /// Makes the process per-monitor (V2) DPI aware, so a capture is taken in physical pixels
        /// on every monitor. Older Windows lack the newer calls, so each step falls back to the
        /// next: per-monitor (8.1), then system-wide awareness. A missing DLL or function is a
        /// TypeLoadException.
        /// </summary>
        public static void EnablePerMonitorV2()
        {
            try
            {
                if (NativeMethods.SetProcessDpiAwarenessContext(PerMonitorAwareV2Context))
                    return;
            }
            catch (TypeLoadException)
            {
            }

            try
            {
                // S_OK is 0.
                if (NativeMethods.SetProcessDpiAwareness(ProcessPerMonitorDpiAware) == 0)
                    return;
            }
            catch (TypeLoadException)
            {
            }

            NativeMethods.SetProcessDPIAware();
        }
    }
}
