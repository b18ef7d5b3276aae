using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuietVoice
{
    internal static class QuietStyle
    {
        /// <summary>
        /// A plain placeholder drawn in code, so the tray icon needs no art file: a dark disc with a
        /// light microphone bar.
        /// </summary>
        public static Icon AppIcon()
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.FillEllipse(Brushes.DimGray, 1, 1, 30, 30);
                graphics.FillRectangle(Brushes.White, 13, 7, 6, 13);
                graphics.FillRectangle(Brushes.White, 15, 20, 2, 5);
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
