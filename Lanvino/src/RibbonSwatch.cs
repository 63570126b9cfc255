using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Lanvino
{
    /// <summary>
    /// A 16x16 picture for a menu row: a square filled with the given Excel colour and a gray
    /// outline, built once per colour and kept.
    /// </summary>
    internal static class RibbonSwatch
    {
        /// <summary>
        /// Bitmaps are never disposed or evicted; one per distinct colour lives for the process.
        /// </summary>
        private static readonly Dictionary<int, Bitmap> Cache = new Dictionary<int, Bitmap>();

        internal static Bitmap Picture(int shown)
        {
            if (Cache.TryGetValue(shown, out var b)) return b;
            // A 32-bit ARGB format so the cleared border around the square stays transparent.
            b = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(ExcelColor.ToColor(shown)))
                    g.FillRectangle(brush, 1, 1, 14, 14);
                // DrawRectangle covers width+1 pixels, so 13x13 outlines the same 14x14 area that
                // was filled.
                g.DrawRectangle(Pens.Gray, 1, 1, 13, 13);
            }
            Cache[shown] = b;
            return b;
        }
    }
}
