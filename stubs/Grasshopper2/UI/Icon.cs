// Stand-in for Grasshopper 2's icons (namespace Grasshopper2.UI.Icon): an icon made from one or more
// Eto bitmaps. The stand-in draws no canvas, so an icon only keeps its bitmaps.
using Eto.Drawing;

namespace Grasshopper2.UI.Icon;

public interface IIcon
{
    IReadOnlyList<Bitmap> Bitmaps { get; }
}

public abstract class AbstractIcon : IIcon
{
    public abstract IReadOnlyList<Bitmap> Bitmaps { get; }

    public static IIcon FromBitmap(params Bitmap[] bitmaps) => new BitmapIcon(bitmaps);

    private sealed class BitmapIcon(Bitmap[] bitmaps) : AbstractIcon
    {
        public override IReadOnlyList<Bitmap> Bitmaps { get; } = bitmaps;
    }
}
