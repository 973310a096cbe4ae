// Stand-in for Grasshopper 2's display settings (namespace Grasshopper2.Display): whether and how a
// document previews its geometry in the Rhino viewports, and the guises (colours) it draws with.
using Grasshopper2.Types.Colour;

namespace Grasshopper2.Display;

/// <summary>A document's preview switches; all on, as in a new document.</summary>
public sealed class DocumentDisplay
{
    public bool Enabled { get; set; } = true;
    public bool DrawMeshes { get; set; } = true;
    public bool DrawWires { get; set; } = true;
    public Guises Guises { get; set; } = Defaults.UserDefault;
}

/// <summary>The looks of previewed geometry; Selected is the look of selected objects.</summary>
public sealed class Guises(Guise selected)
{
    public Guise Selected { get; } = selected;
}

/// <summary>One look: the shading of surfaces and meshes (PlanarNatural) and the colour of curves.</summary>
public sealed class Guise(Pen planarNatural, Pen curves)
{
    public Pen PlanarNatural { get; } = planarNatural;
    public Pen Curves { get; } = curves;
}

public sealed class Pen(Colour colour)
{
    public Colour Colour { get; } = colour;
}

public static class Defaults
{
    /// <summary>The guises a new document draws with: selected objects in green.</summary>
    public static Guises UserDefault { get; } =
        new(new Guise(new Pen(new Colour(255, 80, 200, 80)), new Pen(new Colour(255, 40, 160, 40))));
}
