using Eto.Drawing;

namespace ZENTANOR.GH2.Static;

public static class BitmapOperations
{
    /// <summary>
    /// Draws a lock badge onto a copy, so baseIcon stays unchanged; the badge, half the icon's size,
    /// sits in its bottom-right corner. 006's version does the same on System.Drawing with a badge bitmap.
    /// </summary>
    public static Bitmap OverlayLockBadge(this Bitmap baseIcon)
    {
        var outputIcon = new Bitmap(baseIcon);
        float size = Math.Min(baseIcon.Width, baseIcon.Height) / 2f;
        float x = baseIcon.Width - size, y = baseIcon.Height - size;

        using var graphics = new Graphics(outputIcon);
        // The shackle over the upper half, the body over the lower half.
        graphics.DrawArc(new Pen(Colors.Black, size / 8f), x + size / 4f, y + size / 8f, size / 2f, size / 2f, 180, 180);
        graphics.FillRectangle(Colors.Black, x + size / 8f, y + size * 3f / 8f, size * 3f / 4f, size * 5f / 8f);
        graphics.FillRectangle(Colors.Gold, x + size / 4f, y + size / 2f, size / 2f, size * 3f / 8f);

        return outputIcon;
    }
}
