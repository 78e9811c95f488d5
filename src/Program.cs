/*
 * Starts the app on an STA thread, enabling per-monitor DPI awareness and visual styles before
 * Form1 runs.
 */
using System;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            DpiHelper.EnablePerMonitorV2();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
