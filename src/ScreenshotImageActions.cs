using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>
    /// What can be done with a finished capture. Callers dispose the bitmap they hand in right
    /// after the call, so anything that outlives the call gets its own copy.
    /// </summary>
    internal static class ScreenshotImageActions
    {
        public static void CopyToClipboard(Bitmap image)
        {
            // The clipboard may read the object it is given only when another program asks.
            Clipboard.SetImage(new Bitmap(image));
        }

        /// <summary>
        /// Asks for a file and writes the image in the format chosen in the dialog. Returns false
        /// when the user cancels.
        /// </summary>
        public static bool Save(Bitmap image, IWin32Window owner)
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PNG 图片|*.png|JPEG 图片|*.jpg;*.jpeg|BMP 图片|*.bmp",
                FileName = "截图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"
            })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return false;
                ImageFormat[] formats = { ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Bmp };
                image.Save(dialog.FileName, formats[dialog.FilterIndex - 1]);
                return true;
            }
        }

        public static void Pin(Bitmap image, Screen screen)
        {
            // The pinned form disposes the bitmap it holds, and it stays open after the caller
            // closes.
            new PinnedImageForm(new Bitmap(image), screen).Show();
        }
    }
}
