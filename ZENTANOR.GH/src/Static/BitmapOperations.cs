/*
 * Builds new icon bitmaps: one stamps a badge into the bottom-right corner of a copy of the base
 * icon, the other blurs the icon's alpha into a faint black shadow and draws the icon over it.
 */
using System.Drawing;

namespace ZENTANOR.GH.Static
{
    public class BitmapOperations
    {
        public static Bitmap OverlayLockBadge(Bitmap baseIcon, Bitmap badge)
        {
            var outputIcon = new Bitmap(baseIcon);

            using var graphics = Graphics.FromImage(outputIcon);
            // A badge larger than the icon gets negative offsets and is clipped at the top and
            // left.
            graphics.DrawImage(badge, baseIcon.Width - badge.Width, baseIcon.Height - badge.Height);

            return outputIcon;
        }

        public static Bitmap AddDropShadow(Bitmap icon)
        {
            var width = icon.Width;
            var height = icon.Height;

            var convolution = new int[width * height];

            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                convolution[y * width + x] = icon.GetPixel(x, y).A;

            var shadowBmp = new Bitmap(width, height);

            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var sum = 0;
                for (var ky = -1; ky <= 1; ky++)
                for (var kx = -1; kx <= 1; kx++)
                {
                    // The 3x3 window centres on (x-1, y-1), shifting the shadow one pixel right
                    // and down; neighbours off the image add nothing.
                    var ix = x - 1 + kx;
                    var iy = y - 1 + ky;

                    if (ix >= 0 && ix < width && iy >= 0 && iy < height)
                        sum += convolution[iy * width + ix];
                }

                // Averages the window at 30% strength, e.g. a fully opaque area gives 9*255/9*0.3
                // = 76.
                var newAlpha = (int)(sum / 9.0 * 0.3);
                if (newAlpha > 0) shadowBmp.SetPixel(x, y, Color.FromArgb(newAlpha, 0, 0, 0));
            }

            // Draw the original image on top of the shadow
            using var graphics = Graphics.FromImage(shadowBmp);

            // The icon covers the shadow, which stays visible only where the icon is transparent.
            graphics.DrawImage(icon, new Rectangle(0, 0, width, height));

            return shadowBmp;
        }
    }
}
