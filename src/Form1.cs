using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>
    /// 主窗口：一个截图按钮。
    /// </summary>
    internal sealed class Form1 : Form
    {
        public Form1()
        {
            Text = "截图";
            ClientSize = new Size(240, 100);
            StartPosition = FormStartPosition.CenterScreen;
            Font = ScreenshotTheme.CreateUiFont();

            Button btnCapture = new Button
            {
                Text = "截图",
                Size = new Size(120, 40),
                Location = new Point(60, 30)
            };
            btnCapture.Click += OnCaptureClick;
            Controls.Add(btnCapture);
        }

        private void OnCaptureClick(object sender, EventArgs e)
        {
            // The main window must be off the screen before it is captured; the short wait lets
            // the window system repaint what it covered.
            Hide();
            Application.DoEvents();
            Thread.Sleep(200);

            Rectangle bounds = SystemInformation.VirtualScreen;
            // The selector owns the capture and disposes it, and Show disposes the selector once
            // it closes.
            RegionSelectForm selector = new RegionSelectForm(ScreenCaptureHelper.Capture(bounds), bounds);
            selector.FormClosed += delegate { Show(); };
            selector.Show();
        }
    }
}
