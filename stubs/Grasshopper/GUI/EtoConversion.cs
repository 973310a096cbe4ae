// Stand-in for Rhino's conversion of GDI+ images to Eto ones (Rhino.UI): it lives here because it needs GDI+,
// which the net8.0 RhinoCommon stand-in lacks.
using System.Drawing.Imaging;

namespace Rhino.UI
{
    public static class EtoExtensions
    {
        public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap)
        {
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            png.Position = 0;
            return new Eto.Drawing.Bitmap(png);
        }
    }
}
