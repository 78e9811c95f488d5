/*
 * Shows a captured bitmap in a borderless, topmost window that the user can drag, with a
 * right-click menu to save it, copy it or close the window. The constructor scales the display so
 * neither side exceeds 900 pixels, and centers the window on the given screen or on the screen
 * under the cursor. Dragging stores the cursor's offset from the window corner on mouse down and
 * reapplies it on each move. The form disposes the bitmap and the menu when it is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal sealed class PinnedImageForm : Form
    {
        /// <summary>
        /// Pixels of accent-colored frame left visible around the picture box on each side.
        /// </summary>
        private const int BorderWidth = 2;

        private readonly Bitmap _image;
        private readonly PictureBox _pictureBox;
        private readonly ContextMenuStrip _contextMenu;
        private Point _dragOffset;
        private bool _dragging;

        public PinnedImageForm(Bitmap image, Screen anchorScreen = null)
        {
            _image = image ?? throw new ArgumentNullException(nameof(image));
            if (anchorScreen == null)
                anchorScreen = ScreenCaptureHelper.GetScreenAtCursor();

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = ScreenshotTheme.Accent;
            KeyPreview = true;
            DoubleBuffered = true;

            const int maxSize = 900;
            double scale = 1d;
            // Only oversized images shrink: a 1800x600 capture gives min(0.5, 1.5) = 0.5 and is
            // shown at 900x300, while smaller images keep scale 1.
            if (_image.Width > maxSize || _image.Height > maxSize)
                scale = Math.Min((double)maxSize / _image.Width, (double)maxSize / _image.Height);
            // Each side is floored at 80 pixels so a tiny capture still gets a window large enough
            // to grab; Zoom mode then letterboxes the image inside.
            int displayWidth = Math.Max(80, (int)(_image.Width * scale));
            int displayHeight = Math.Max(80, (int)(_image.Height * scale));

            // The client area adds BorderWidth on both sides, so the form's BackColor shows as the
            // frame around the picture box.
            ClientSize = new Size(displayWidth + BorderWidth * 2, displayHeight + BorderWidth * 2);

            var workingArea = anchorScreen.WorkingArea;
            // Width and Height come from the ClientSize set above, so centering must follow that
            // assignment.
            Location = new Point(
                workingArea.Left + (workingArea.Width - Width) / 2,
                workingArea.Top + (workingArea.Height - Height) / 2);

            _pictureBox = new PictureBox
            {
                Location = new Point(BorderWidth, BorderWidth),
                Size = new Size(displayWidth, displayHeight),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = _image,
                BackColor = ScreenshotTheme.SurfaceCard,
                Cursor = Cursors.SizeAll
            };

            _pictureBox.MouseDown += OnDragMouseDown;
            _pictureBox.MouseMove += OnDragMouseMove;
            _pictureBox.MouseUp += OnDragMouseUp;
            _pictureBox.DoubleClick += (s, e) => Close();

            _contextMenu = BuildContextMenu();
            _pictureBox.ContextMenuStrip = _contextMenu;
            ContextMenuStrip = _contextMenu;

            Controls.Add(_pictureBox);
        }

        private ContextMenuStrip BuildContextMenu()
        {
            var menu = new ContextMenuStrip
            {
                Font = ScreenshotTheme.CreateUiFont()
            };
            menu.Items.Add("保存", null, OnMenuSave);
            menu.Items.Add("复制", null, OnMenuCopy);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("关闭", null, (s, e) => Close());
            return menu;
        }

        private void OnMenuSave(object sender, EventArgs e)
        {
            try
            {
                ScreenshotImageActions.Save(_image, this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"保存失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnMenuCopy(object sender, EventArgs e)
        {
            try
            {
                // The clipboard call gets a clone that is disposed right after, not the form's own
                // bitmap.
                using (var clone = (Bitmap)_image.Clone())
                    ScreenshotImageActions.CopyToClipboard(clone);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"复制失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
                Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The menu is not in Controls, so the form must dispose it here, and the font it
                // was given, which the menu does not dispose.
                _contextMenu?.Font.Dispose();
                _contextMenu?.Dispose();
                _image?.Dispose();
                _pictureBox.Image = null;
            }

            base.Dispose(disposing);
        }

        private void OnDragMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            _dragging = true;
            var pb = (Control)sender;
            var screen = pb.PointToScreen(e.Location);
            // The offset is in screen coordinates: a cursor at (500,300) over a form at (400,250)
            // stores (100,50).
            _dragOffset = new Point(screen.X - Left, screen.Y - Top);
            // Capturing the mouse keeps move events arriving when a fast drag leaves the picture
            // box.
            pb.Capture = true;
        }

        private void OnDragMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging)
                return;
            var screen = ((Control)sender).PointToScreen(e.Location);
            // Subtracting the stored offset keeps the same image point under the cursor: a cursor
            // at (520,310) with offset (100,50) moves the form to (420,260).
            Location = new Point(screen.X - _dragOffset.X, screen.Y - _dragOffset.Y);
        }

        private void OnDragMouseUp(object sender, MouseEventArgs e)
        {
            _dragging = false;
            ((Control)sender).Capture = false;
        }
    }
}
