/*
 * Test helpers that show a region selector over a grey bitmap and feed it mouse and key events by
 * calling its handlers through reflection. They read results back from the pinned window or,
 * through xclip, from the X clipboard. Pump runs the message loop between steps so forms can
 * react. Get and Call look members up by name, so renaming a handler or field breaks tests only at
 * run time.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot.Tests
{
    /// <summary>
    /// Drives the forms through their own handlers, as the window system would.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Covers public and non-public instance members, so private handlers and fields are found;
        /// static members are not.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public static void Pump()
        {
            // Twenty rounds of DoEvents with a 10 ms sleep each give queued messages and timers at
            // least about 200 ms to run.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object target, string field)
        {
            // GetField returns null for an unknown name, which fails here with a
            // NullReferenceException.
            return (T)target.GetType().GetField(field, Members).GetValue(target);
        }

        public static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, Members).Invoke(target, args);
        }

        /// <summary>A selector over a plain grey capture, shown at the screen's corner.</summary>
        public static RegionSelectForm OpenSelector()
        {
            // The capture and the screen bounds are both 400 by 300 at the origin, so canvas and
            // screen coordinates match.
            Bitmap capture = new Bitmap(400, 300);
            using (Graphics g = Graphics.FromImage(capture))
                g.Clear(Color.Gray);
            RegionSelectForm form = new RegionSelectForm(capture, new Rectangle(0, 0, 400, 300));
            form.Show();
            // Pumping lets the form finish showing before any test sends input.
            Pump();
            return form;
        }

        public static void Mouse(RegionSelectForm form, string handler, int x, int y)
        {
            // The sender is null and the event is a single left click at x, y.
            Call(form, handler, null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        public static void Drag(RegionSelectForm form, int x1, int y1, int x2, int y2)
        {
            // Only one move event is sent, going straight to the end point.
            Mouse(form, "Canvas_MouseDown", x1, y1);
            Mouse(form, "Canvas_MouseMove", x2, y2);
            Mouse(form, "Canvas_MouseUp", x2, y2);
        }

        public static void Key(Form form, Keys keys)
        {
            // Calling OnKeyDown directly needs no keyboard focus.
            Call(form, "OnKeyDown", new KeyEventArgs(keys));
        }

        public static Button Button(Control root, string text)
        {
            // Depth-first search; the first match in control order wins, and null means none.
            foreach (Control child in root.Controls)
            {
                if (child is Button button && button.Text == text)
                    return button;
                Button found = Button(child, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Types into the open text editor and presses Enter.</summary>
        public static void Type(RegionSelectForm form, string text)
        {
            TextBox editor = Get<TextBox>(form, "_inlineEditor");
            editor.Text = text;
            // The editor is passed as the sender, as a real key event would pass it.
            Call(form, "InlineEditor_KeyDown", editor, new KeyEventArgs(Keys.Return));
        }

        /// <summary>Pins the selection and returns a copy of what the pinned window shows.</summary>
        public static Bitmap Pin(RegionSelectForm form)
        {
            Button(form, "钉住").PerformClick();
            Pump();
            // The last open pinned form is taken as the newest one.
            PinnedImageForm pinned = Application.OpenForms.OfType<PinnedImageForm>().Last();
            // A copy keeps the pixels usable after the window is closed.
            Bitmap shown = new Bitmap(pinned.Controls.OfType<PictureBox>().Single().Image);
            pinned.Close();
            return shown;
        }

        /// <summary>
        /// Reads the clipboard's image as another X client does; this process keeps answering the
        /// request meanwhile.
        /// </summary>
        public static Bitmap ReadClipboard()
        {
            Process xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t BITMAP -o")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            MemoryStream data = new MemoryStream();
            var reading = xclip.StandardOutput.BaseStream.CopyToAsync(data);
            // A plain WaitForExit would stop the message loop that answers the clipboard request.
            while (!xclip.HasExited)
                Pump();
            reading.Wait();
            // Rewind, since the copy left the position at the end.
            data.Position = 0;
            return (Bitmap)new BinaryFormatter().Deserialize(data);
        }

        public static bool IsNear(Color actual, Color expected)
        {
            // Alpha is ignored; for example (200,100,50) against (180,130,50) gives differences
            // 20, -30 and 0, so it counts as near.
            return new[] { actual.R - expected.R, actual.G - expected.G, actual.B - expected.B }.All(d => d >= -40 && d <= 40);
        }
    }
}
