// Stand-in for Grasshopper 2's colour type (namespace Grasshopper2.Types.Colour): an sRGB colour with
// alpha, as the Colour inputs hold it.
namespace Grasshopper2.Types.Colour;

public sealed class Colour(int alpha, int red, int green, int blue)
{
    public int A { get; } = alpha;
    public int R { get; } = red;
    public int G { get; } = green;
    public int B { get; } = blue;

    public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

    public Eto.Drawing.Color ToEto() => Eto.Drawing.Color.FromArgb(R, G, B, A);

    public override string ToString() => $"ARGB({A},{R},{G},{B})";
}
