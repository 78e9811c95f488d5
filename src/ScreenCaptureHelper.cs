using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal static class ScreenCaptureHelper
    {
        /// <summary>
        /// Captures the given area of the screen, in screen coordinates, into a new bitmap of the
        /// same size that the caller owns.
        /// </summary>
        public static Bitmap Capture(Rectangle bounds)
        {
            Bitmap image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            return image;
        }

        public static Screen GetScreenAtCursor()
        {
            return Screen.FromPoint(Cursor.Position);
        }

        /// <summary>
        /// Copies the area out of the source into a new bitmap that the caller owns.
        /// </summary>
        public static Bitmap Crop(Bitmap source, Rectangle area)
        {
            return source.Clone(area, PixelFormat.Format32bppArgb);
        }
    }
}
