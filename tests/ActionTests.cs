/*
 * Runs the program and its forms on a live desktop and checks what the user sees: the process
 * staying up, the main window hidden during capture and back afterwards, and the copy, save and
 * pin actions with the sizes and pixels they should give. Dialogs that block the calling thread
 * are answered by a timer queued before the click.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SaaS.OfficialWebSite.Screenshot.Tests
{
    public class ActionTests
    {
        [Fact]
        public void TheProgramStartsAndStaysUp()
        {
            string exe = typeof(Form1).Assembly.Location;
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                // WaitForExit returns false when the 5-second wait runs out, which is the passing
                // case; the process is then killed.
                Assert.False(program.WaitForExit(5000));
                program.Kill();
            }
        }

        [Fact]
        public void CaptureHidesTheMainWindowAndShowsTheScreenUntilTheSelectorCloses()
        {
            // The magenta square covers screen pixels 40 to 99 on each axis, so capture pixel
            // (70,70) must be magenta.
            using (Form marker = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 40, 60, 60) })
            using (Form1 main = new Form1())
            {
                marker.Show();
                main.Show();
                Ui.Pump();
                Ui.Button(main, "截图").PerformClick();
                Ui.Pump();

                RegionSelectForm selector = Application.OpenForms.OfType<RegionSelectForm>().Single();
                Assert.False(main.Visible);
                Assert.Equal(SystemInformation.VirtualScreen, selector.Bounds);
                Bitmap capture = Ui.Get<Bitmap>(selector, "_screenImage");
                Assert.Equal(Color.Magenta.ToArgb(), capture.GetPixel(70, 70).ToArgb());
                Point mainCentre = new Point(main.Left + main.Width / 2, main.Top + main.Height / 2);
                Assert.NotEqual(main.BackColor.ToArgb(), capture.GetPixel(mainCentre.X, mainCentre.Y).ToArgb());

                Ui.Key(selector, Keys.Escape);
                Ui.Pump();
                Assert.True(main.Visible);
                Assert.True(selector.IsDisposed);
            }
        }

        [Fact]
        public void CopyButtonAndDoubleClickPutTheSelectionOnTheClipboardAndClose()
        {
            foreach (Action<RegionSelectForm> copy in new Action<RegionSelectForm>[]
            {
                form => Ui.Button(form, "复制").PerformClick(),
                form => Ui.Mouse(form, "Canvas_MouseDoubleClick", 100, 100)
            })
            {
                RegionSelectForm form = Ui.OpenSelector();
                Ui.Drag(form, 50, 50, 150, 130);
                Ui.Call(form, "OnColorPicked", Color.Black);
                Ui.Drag(form, 50, 50, 70, 70);
                Ui.Button(form, "移动").PerformClick();
                copy(form);
                Assert.True(form.IsDisposed);
                using (Bitmap copied = Ui.ReadClipboard())
                {
                    // The selection spans (50,50) to (150,130), giving 100 by 80; the black shape
                    // drawn from (50,50) to (70,70) sits at selection-local (0,0) to (20,20), so
                    // (0,10) lies on its left side and (50,50) stays unmarked.
                    Assert.Equal(new Size(100, 80), copied.Size);
                    Assert.True(Ui.IsNear(copied.GetPixel(0, 10), Color.Black));
                    Assert.True(Ui.IsNear(copied.GetPixel(50, 50), Color.Gray));
                }
            }
        }

        [Fact]
        public void SaveWritesTheChosenFileAndFormatAndCancelKeepsTheSelectorOpen()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            using (RegionSelectForm form = Ui.OpenSelector())
            {
                Ui.Drag(form, 50, 50, 150, 130);
                // ShowDialog blocks until the dialog closes, so the answer has to be queued before
                // the click.
                AnswerSaveDialog(null);
                Ui.Button(form, "保存").PerformClick();
                Assert.True(form.Visible);

                AnswerSaveDialog(path);
                Ui.Button(form, "保存").PerformClick();
                Assert.True(form.IsDisposed);
            }
            byte[] written = File.ReadAllBytes(path);
            File.Delete(path);
            // Every JPEG file starts with the bytes FF D8, so this shows the second filter entry
            // chose ImageFormat.Jpeg.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, written.Take(2));
            using (Bitmap saved = new Bitmap(new MemoryStream(written)))
                Assert.Equal(new Size(100, 80), saved.Size);
        }

        [Fact]
        public void PinOpensTheSelectionCentredOnItsScreenAndClosesTheSelector()
        {
            RegionSelectForm form = Ui.OpenSelector();
            Ui.Drag(form, 50, 50, 250, 150);
            Ui.Button(form, "钉住").PerformClick();
            Ui.Pump();
            Assert.True(form.IsDisposed);

            using (PinnedImageForm pinned = Application.OpenForms.OfType<PinnedImageForm>().Single())
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // The window is expected 4 pixels larger than the 200 by 100 image on each axis
                // and centred in the working area: with a 1920 by 1040 area at the origin it sits
                // at (858, 468).
                Assert.Equal(new Point(area.Left + (area.Width - 204) / 2, area.Top + (area.Height - 104) / 2), pinned.Location);
                Assert.Equal(new Size(200, 100), pinned.Controls.OfType<PictureBox>().Single().Image.Size);
            }
        }

        [Fact]
        public void PinnedWindowMovesCopiesAndClosesWithEscape()
        {
            Bitmap image = new Bitmap(120, 90);
            using (Graphics g = Graphics.FromImage(image))
                g.Clear(Color.Orange);
            PinnedImageForm pinned = new PinnedImageForm(image);
            pinned.Show();
            Ui.Pump();
            PictureBox picture = pinned.Controls.OfType<PictureBox>().Single();
            Point start = pinned.Location;
            Ui.Call(pinned, "OnDragMouseDown", picture, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            Ui.Call(pinned, "OnDragMouseMove", picture, new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
            Ui.Call(pinned, "OnDragMouseUp", picture, new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
            // The press at (10,10) and move to (40,30) make an offset of (30,20), expected to be
            // added to the window's location.
            Assert.Equal(new Point(start.X + 30, start.Y + 20), pinned.Location);

            pinned.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "复制").PerformClick();
            Ui.Key(pinned, Keys.Escape);
            Assert.True(pinned.IsDisposed);
            // The clipboard is read after the pinned form is disposed, so it must hold its own
            // copy of the image; (60,45) is the centre of the 120 by 90 bitmap.
            using (Bitmap copied = Ui.ReadClipboard())
                Assert.Equal(Color.Orange.ToArgb(), copied.GetPixel(60, 45).ToArgb());
        }

        /// <summary>Answers the next save dialog: the file as JPEG, or Cancel when path is null.</summary>
        private static void AnswerSaveDialog(string path)
        {
            // A Windows Forms timer ticks on the UI thread's message loop, which the modal dialog
            // keeps running, so the handler runs while ShowDialog waits.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == "Save As");
                if (dialog == null)
                    return;
                // Disposing the timer on the first tick that finds the dialog keeps it from
                // answering twice.
                timer.Dispose();
                if (path != null)
                {
                    ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().ToArray();
                    // Index 1 is the JPEG entry, the second item of the filter, matching
                    // formats[1] in Save.
                    boxes.Single(b => b.Text == "PNG 图片").SelectedIndex = 1;
                    boxes.Single(b => b.Text.StartsWith("截图_")).Text = path;
                }
                Ui.Button(dialog, path == null ? "Cancel" : "Save").PerformClick();
            };
            timer.Start();
        }
    }
}
